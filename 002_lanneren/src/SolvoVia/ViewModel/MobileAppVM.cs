/*
 * Declares a view model type with an empty body deriving from lanneren.Core.ViewModel.
 */
namespace lanneren.SolvoVia.ViewModel
{
    public class MobileAppVM : lanneren.Core.ViewModel
    {
    }
}
