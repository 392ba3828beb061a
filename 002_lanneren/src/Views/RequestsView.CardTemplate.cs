/*
 * Defines the request card layout as an inline XAML DataTemplate parsed at runtime, plus the admin
 * flow that deletes the open request. OneTime bindings are read once when a card is built, while
 * OneWay bindings such as status, note, score and vote brushes can refresh if the item raises
 * change notifications. Both vote buttons carry the bound item in Tag, so a click handler can tell
 * which request was voted on. Deletion asks for confirmation and calls the admin API; only on
 * success does it close overlays, drop the item from the local list and reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using lanneren.Engine.Windows;
using lanneren.Services;
using Windows.ApplicationModel.DataTransfer;

namespace lanneren.Views
{
    public sealed partial class RequestsView : UserControl
    {
        // Szablon karty zgłoszenia: tytuł, treść, notatka, meta, odznaki autora, komentarze,
        // kategoria/status/przypięte/ukryte/w aplikacji oraz wynik głosowania.
        private const string CardTemplateXaml = """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <Grid ColumnSpacing="12">
                <Grid.ColumnDefinitions>
                  <ColumnDefinition Width="*"/>
                  <ColumnDefinition Width="Auto"/>
                </Grid.ColumnDefinitions>
                <StackPanel Spacing="4">
                  <TextBlock Text="{Binding Title, Mode=OneTime}" TextWrapping="Wrap"/>
                  <TextBlock Text="{Binding Body, Mode=OneTime}" Visibility="{Binding BodyVisibility, Mode=OneTime}" TextWrapping="Wrap"/>
                  <Border Visibility="{Binding NoteVisibility, Mode=OneWay}">
                    <TextBlock TextWrapping="Wrap"><Run Text="{Binding Note, Mode=OneWay}"/></TextBlock>
                  </Border>
                  <StackPanel Orientation="Horizontal" Spacing="6">
                    <TextBlock Text="{Binding MetaText, Mode=OneTime}"/>
                    <ContentControl Content="{Binding AuthorBadges, Mode=OneTime}"/>
                    <TextBlock Text="{Binding CommentsText, Mode=OneWay}"/>
                  </StackPanel>
                  <StackPanel Orientation="Horizontal" Spacing="6">
                    <Border Background="{Binding CatBg, Mode=OneTime}">
                      <TextBlock Text="{Binding CatLabel, Mode=OneTime}" Foreground="{Binding CatFg, Mode=OneTime}"/>
                    </Border>
                    <Border Background="{Binding StatusBg, Mode=OneWay}">
                      <TextBlock Text="{Binding StatusLabel, Mode=OneWay}" Foreground="{Binding StatusFg, Mode=OneWay}"/>
                    </Border>
                    <Border Visibility="{Binding PinnedVisibility, Mode=OneWay}"/>
                    <Border Visibility="{Binding HiddenVisibility, Mode=OneWay}"/>
                    <Border Visibility="{Binding InAppVisibility, Mode=OneTime}"/>
                  </StackPanel>
                </StackPanel>
                <StackPanel Grid.Column="1" VerticalAlignment="Center">
                  <Button x:Name="VoteUpBtn" Tag="{Binding}"><FontIcon Foreground="{Binding UpBrush, Mode=OneWay}"/></Button>
                  <TextBlock Text="{Binding ScoreText, Mode=OneWay}" Foreground="{Binding ScoreBrush, Mode=OneWay}" HorizontalAlignment="Center"/>
                  <Button x:Name="VoteDownBtn" Tag="{Binding}"><FontIcon Foreground="{Binding DownBrush, Mode=OneWay}"/></Button>
                </StackPanel>
              </Grid>
            </DataTemplate>
            """;

        /// <summary>
        /// Each call parses the string again and returns a new template. The markup declares its
        /// own default and x namespaces because XamlReader.Load has no surrounding page to inherit
        /// them from. A property name that does not exist on the item makes that binding show
        /// nothing rather than throw.
        /// </summary>
        private static DataTemplate CreateCardTemplate() => (DataTemplate)XamlReader.Load(CardTemplateXaml);

        // Operacja admina na komentarzu (ukryj/odkryj) — po sukcesie odświeża otwartą kartę.

        // Usunięcie otwartego zgłoszenia (tylko admin) — po potwierdzeniu, zamyka kartę i przeładowuje listę.
        private async void DeleteOpenRequest()
        {
            if (!_admin || _detail == null) return;
            // The id is copied before the awaits so the same request is deleted even if _detail
            // changes while the dialog is open.
            int id = _detail.Id;
            if (!await ConfirmAsync(
                    L("req_admin_delete_confirm", "Usunąć to zgłoszenie? Zniknie dla wszystkich. Przywrócić je można w SOOAD."),
                    L("req_admin_delete", "Usuń zgłoszenie")))
                return;
            // Invariant culture keeps the id as plain digits whatever the UI locale is.
            var result = await RequestsApi.AdminAsync("delete", new Dictionary<string, string>
            {
                ["id"] = id.ToString(CultureInfo.InvariantCulture),
            });
            // On failure nothing local is touched, so the card stays open and the list keeps the
            // item.
            if (!result.Ok)
            {
                await ShowMessageAsync(ErrorText(result.Error));
                return;
            }
            CloseOverlays();
            // FirstOrDefault yields null when the item is not in the current list, and the check
            // below skips the removal in that case.
            var removed = _items.FirstOrDefault(x => x.Id == id);
            // Removing the item locally hides it at once, before the reload finishes.
            if (removed != null) _items.Remove(removed);
            // The reload is not awaited, so this method returns before the fresh list arrives.
            LoadAsync(false);
        }
    }
}
