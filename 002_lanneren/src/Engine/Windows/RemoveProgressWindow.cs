namespace lanneren.Engine.Windows
{
    /// <summary>The mod-remove progress popup: the install progress window with the remove texts the caller passes.</summary>
    public sealed class RemoveProgressWindow
    {
        private readonly InstallProgressWindow _window = new();

        public void ShowProgress(int percentage, string status) => _window.ShowProgress(percentage, status);

        public void UpdateProgress(int percentage, string status) => _window.UpdateProgress(percentage, status);

        public void Close() => _window.Close();
    }
}
