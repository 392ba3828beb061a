/*
 * Stores function pointers to two static helpers. Slot 0 returns the current XAML Application and
 * slot 1 asks an App whether it has pro catalog access. The static constructor fills both slots
 * once.
 */
using System;
using System.Security.Principal;
using System.Management;
using System.Security;
using Microsoft.UI.Xaml;
using Microsoft.Win32;

namespace lanneren.Domain.Tools
{
    internal static class UninstallAccess
    {
        private static nint[] _handlers;

        private static Application GetCurrentApplication() => Application.Current;
        private static bool HasProCatalogAccess(App app) => app.HasProCatalogAccess();

        static UninstallAccess() => RegisterHandlers();

        private static unsafe void RegisterHandlers()
        {
            // Any caller must cast each slot back to the exact signature it was stored with.
            _handlers = new nint[2];
            _handlers[0] = (nint)(delegate*<Application>)(&GetCurrentApplication);
            _handlers[1] = (nint)(delegate*<App, bool>)(&HasProCatalogAccess);
        }
    }
}
