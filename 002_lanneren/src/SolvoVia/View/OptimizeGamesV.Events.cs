/*
 * Maps priority index 0, 1 or 2 to a priority name and applies it to the game executable off the
 * UI thread.
 */
using System.Threading.Tasks;


namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV
    {
		private async Task ChangePriorityTask(int index)
		{
			string priority = "";
			if (index == 0)
				priority = "normal";
			else if (index == 1)
				priority = "abovenormal";
			else if (index == 2)
				priority = "high";

			var opt = new lanneren.Engine.optimizeGames();

			// Task.Run puts this on a pool thread, so the text box must be read through the
			// Dispatcher.
			string exePath = this.Dispatcher.Invoke(() => this.GAMEEXE.Text);

			opt.Priority(priority, exePath);
		}

			private async void ApplyPriority(int index)
		{
			_ = Task.Run(() => ChangePriorityTask(index));
		}
    }
}
