using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using lanneren.Engine.Management;

namespace lanneren.Services
{
    /// <summary>
    /// Acceso LAN al servidor de overlays del navegador (<see cref="OverlayBrowserServer"/>).
    /// <para>
    /// Es OPT-IN y trae clave de acceso: los dispositivos que llegan por la red tienen que
    /// presentarla. La preferencia son los valores <c>OverlayBrowserLan</c> y
    /// <c>OverlayBrowserLanKey</c> de <see cref="UserDataVault"/>; ambos valores son LOCALES,
    /// cada PC decide si expone su overlay.
    /// </para>
    /// </summary>
    internal static class OverlayBrowserLan
    {
        public const int KeyMin = 4;

        public const int KeyMax = 64;

        /// <summary>LAN ON: el server vivo deja de ser estrictamente loopback.</summary>
        public static bool Enabled
        {
            // "1", "true" and "True" count as on; any other value, including a missing one, counts
            // as off.
            get => Read("OverlayBrowserLan") is "1" or "true" or "True";
            set
            {
                // Storing and raising the change event happen only on a real change.
                if (Enabled == value)
                {
                    return;
                }
                UserDataVault.UpsertSettingBool("OverlayBrowserLan", value);
                OverlayBrowserPrefs.RaiseChanged();
            }
        }

        /// <summary>Clave de acceso (libre: letras·dígitos·-·_, 4-64 caracteres).</summary>
        public static string Key
        {
            get => Read("OverlayBrowserLanKey");
            set
            {
                // The trimmed value is stored even if it is invalid. HasKey and KeyMatches judge
                // validity when the key is read.
                var clean = (value ?? "").Trim();
                if (clean == Key)
                {
                    return;
                }
                UserDataVault.UpsertSettingValue("OverlayBrowserLanKey", clean);
                OverlayBrowserPrefs.RaiseChanged();
            }
        }

        /// <summary>Requisito del arranque: que el acceso LAN esté habilitado.</summary>
        public static bool Ready => Enabled;

        /// <summary>¿Hay clave válida?</summary>
        public static bool HasKey => IsValidKey(Key);

        public static bool IsValidKey(string? key)
            => key is { Length: >= KeyMin and <= KeyMax }
               && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

        /// <summary>
        /// Valida una clave presentada (query <c>?k=</c> o cookie), comparación en tiempo
        /// constante.
        /// </summary>
        public static bool KeyMatches(string? given)
        {
            var key = Key;
            if (!IsValidKey(key))
            {
                // Deny-by-default: sin clave válida no se autoriza nada.
                return false;
            }

            // An absent or empty key never authorizes, even if the stored key is valid.
            if (string.IsNullOrEmpty(given))
            {
                return false;
            }
            // FixedTimeEquals has no early exit on the first differing byte; keys of different
            // byte lengths never match.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(given));
        }

        /// <summary>RFC1918 + link-local.</summary>
        public static bool IsPrivate(IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            var b = address.GetAddressBytes();
            return b[0] == 10
                   || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                   || (b[0] == 192 && b[1] == 168)
                   || (b[0] == 169 && b[1] == 254);
        }

        /// <summary>
        /// IPv4 privadas del host, ordenadas: primero las del adaptador con gateway
        /// (la LAN real) y después el resto (virtuales: Hyper-V, VPN, etc.).
        /// </summary>
        public static List<IPAddress> Addresses()
        {
            var withGateway = new List<IPAddress>();
            var rest = new List<IPAddress>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up
                        || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }
                    var props = ni.GetIPProperties();
                    var hasGateway = props.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any));
                    foreach (var uni in props.UnicastAddresses)
                    {
                        if (uni.Address.AddressFamily != AddressFamily.InterNetwork || !IsPrivate(uni.Address))
                        {
                            continue;
                        }
                        (hasGateway ? withGateway : rest).Add(uni.Address);
                    }
                }
            }
            catch
            {
                // Ante cualquier error se devuelve lo reunido (nunca lanzar al caller).
            }
            // Distinct removes an address repeated across adapters and keeps the first position.
            // Gateway adapters stay in front, so Url() picks the real LAN address first.
            return withGateway.Concat(rest).Distinct().ToList();
        }

        /// <summary>
        /// ¿El <c>Host</c> del request es una IP del propio host? Barrera
        /// anti DNS rebinding. Se ignora el puerto.
        /// </summary>
        public static bool IsOwnIpHost(string host)
        {
            var hostOnly = host;
            var colon = hostOnly.IndexOf(':');
            if (colon >= 0)
            {
                hostOnly = hostOnly[..colon];
            }
            if (!IPAddress.TryParse(hostOnly, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            // Only IPv4 addresses listed by Addresses() count, so loopback or a host name is
            // rejected here.
            return Addresses().Any(a => a.Equals(ip));
        }

        /// <summary>
        /// URL de un overlay para abrir desde otro dispositivo de la LAN, con la clave
        /// en el query si hay una válida.
        /// <paramref name="masked"/> = clave disimulada para mostrar en UI; sin IP se usa un marcador.
        /// </summary>
        public static string Url(string? module, bool masked = false)
        {
            var ip = Addresses().FirstOrDefault()?.ToString() ?? "IP-WELBEVIO-PC";
            var baseUrl = $"http://{ip}:{OverlayBrowserPrefs.Port}/overlay{(module == null ? "" : "/" + module)}";
            // The masked form always shows 8 dots, whatever the key length. Without a valid key
            // the link carries no query.
            return IsValidKey(Key) ? baseUrl + "?k=" + (masked ? new string('•', 8) : Key) : baseUrl;
        }

        private static string Read(string key)
        {
            try
            {
                // Until the vault is initialized every setting reads as "", so Enabled is false
                // and KeyMatches denies everything.
                return UserDataVault.IsInitialized ? (UserDataVault.GetSettingValue(key) ?? "") : "";
            }
            catch
            {
                return "";
            }
        }
    }
}
