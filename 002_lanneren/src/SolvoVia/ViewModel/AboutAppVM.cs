/*
 * Declares a view model type that adds nothing to lanneren.Core.ViewModel.
 */
namespace lanneren.SolvoVia.ViewModel
{
    public class AboutAppVM : lanneren.Core.ViewModel { }
}
