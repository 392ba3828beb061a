/*
 * Builds the HTML pages for a browser-source overlay. Overlay returns a self-contained page whose
 * script opens a WebSocket to /ws on the serving host and keeps a map of images keyed by id. It
 * updates that map from reset, stage, frame, move, alpha and hide messages and lays the images out
 * again on each change, window resize or pixel-ratio change. Index returns a help page linking to
 * /overlay and to one /overlay/{id} page per entry in OverlayBrowserPrefs.Modules.
 */
using System.Net;
using System.Text;

namespace lanneren.Services;

internal static partial class OverlayBrowserPage
{
    private static string? Template;

    /// <summary>
    /// The module id is spliced into the script as a double-quoted string literal, or as the bare
    /// token null when absent. With null, items are placed relative to the stage origin and, unless
    /// fit=0, the stage is scaled to the window. For example, a 1920x1080 stage in a 960x540 window
    /// at devicePixelRatio 1 gives k = 0.5, so an item at x = 100 lands at 50px. With an id, the
    /// origin is the smallest x and y among shown items and fit is skipped. A per-id sequence
    /// number drops an image that finishes decoding after a newer frame, a hide or a reset.
    /// </summary>
    public static string Overlay(string? module) => """
        <!doctype html>
        <html><head><meta charset="utf-8"><title>LanneRen overlay</title>
        <style>
        html,body{margin:0;padding:0;background:transparent;overflow:hidden}
        #s{position:absolute;left:0;top:0}
        #s img{position:absolute;display:block;user-select:none;-webkit-user-drag:none}
        #s img.px{image-rendering:pixelated}
        </style></head>
        <body><div id="s"></div>
        <script>
        // Klatki to dokładnie te bitmapy, które nakładka kładzie w grze. Przy skali 1 każdy piksel bitmapy
        // trafia w jeden piksel ekranu (z poprawką na devicePixelRatio), bez transformacji i bez wygładzania.
        const MODULE = __MODULE__;
        const q = new URLSearchParams(location.search);
        const userScale = Math.min(8, Math.max(0.1, parseFloat(q.get('scale')) || 1));
        const fit = q.get('fit') !== '0';
        const s = document.getElementById('s');
        const items = new Map();
        let stage = { x: 0, y: 0, w: 1920, h: 1080 };

        function deviceScale() {
          let k = userScale;
          if (MODULE === null && fit) {
            const dpr = devicePixelRatio || 1;
            k *= Math.min(innerWidth * dpr / stage.w, innerHeight * dpr / stage.h);
          }
          // Źródło o 1-2 px inne niż gra nie może rozmyć obrazu.
          return Math.abs(k - 1) < 0.005 ? 1 : k;
        }

        function place(it, k, ox, oy, dpr) {
          const l = Math.round((it.x - ox) * k), t = Math.round((it.y - oy) * k);
          const w = Math.round(it.w * k), h = Math.round(it.h * k);
          it.el.style.left = (l / dpr) + 'px';
          it.el.style.top = (t / dpr) + 'px';
          it.el.style.width = (w / dpr) + 'px';
          it.el.style.height = (h / dpr) + 'px';
        }

        function layout() {
          const dpr = devicePixelRatio || 1;
          const k = deviceScale();
          let ox = 0, oy = 0;
          if (MODULE === null) { ox = stage.x; oy = stage.y; }
          else {
            ox = Infinity; oy = Infinity;
            for (const it of items.values()) if (it.el) { ox = Math.min(ox, it.x); oy = Math.min(oy, it.y); }
            if (!isFinite(ox)) { ox = 0; oy = 0; }
          }
          for (const it of items.values()) if (it.el) place(it, k, ox, oy, dpr);
        }

        function makeImg(d) {
          const el = new Image();
          el.alt = '';
          el.decoding = 'sync';
          if (d.m === 'crosshair') el.className = 'px';
          return el;
        }

        function frame(d) {
          let it = items.get(d.id);
          if (!it) { it = { seq: 0 }; items.set(d.id, it); }
          const seq = ++it.seq;
          // Pozycja i alfa od razu (późniejsze „move” / „alpha” je nadpiszą), rozmiar razem z obrazem.
          it.x = d.x; it.y = d.y; it.a = d.a;
          const next = makeImg(d);
          next.src = 'data:image/png;base64,' + d.png;
          // Podmiana dopiero po zdekodowaniu nowej klatki - bez mignięcia pustym obrazem.
          next.decode().catch(() => {}).then(() => {
            if (it.seq !== seq || items.get(d.id) !== it) return;
            it.w = d.w; it.h = d.h;
            next.style.opacity = String(it.a / 255);
            next.style.zIndex = String(d.z || 0);
            if (it.el) it.el.replaceWith(next); else s.appendChild(next);
            it.el = next;
            layout();
          });
        }

        // WebSocket, nie EventSource: SSE zajmuje jedno z 6 połączeń na host, a OBS dzieli je między wszystkie źródła.
        function connect() {
          // Second PC: the access key from the page URL goes along to the WebSocket.
          const wq = new URLSearchParams();
          if (MODULE) wq.set('m', MODULE);
          if (q.get('k')) wq.set('k', q.get('k'));
          const ws = new WebSocket('ws://' + location.host + '/ws' + (wq.toString() ? '?' + wq.toString() : ''));
          ws.onclose = () => setTimeout(connect, 1000);
          ws.onmessage = (e) => {
            const d = JSON.parse(e.data);
            if (d.t === 'reset') { s.replaceChildren(); items.clear(); }
            else if (d.t === 'stage') { stage = d; layout(); }
            else if (d.t === 'frame') frame(d);
            else if (d.t === 'move') { const it = items.get(d.id); if (it) { it.x = d.x; it.y = d.y; if (it.el) layout(); } }
            else if (d.t === 'alpha') { const it = items.get(d.id); if (it) { it.a = d.a; if (it.el) it.el.style.opacity = String(d.a / 255); } }
            else if (d.t === 'hide') { const it = items.get(d.id); if (it) { it.el?.remove(); items.delete(d.id); layout(); } }
          };
        }

        addEventListener('resize', layout);
        matchMedia('(resolution: ' + (devicePixelRatio || 1) + 'dppx)').addEventListener?.('change', layout);
        connect();
        </script>
        </body></html>
        """.Replace("__MODULE__", module == null ? "null" : "\"" + module + "\"");

    /// <summary>
    /// The port only fills in the example URL, which is shown with the loopback address 127.0.0.1.
    /// </summary>
    public static string Index(int port)
    {
        var list = new StringBuilder();
        // The combined page is listed first, ahead of the per-module pages.
        list.Append("<li><a href=\"/overlay\">/overlay</a> - all modules / wszystkie moduły</li>");
        // Each module tuple supplies an id, used both in the link path and in the link text, and a
        // description that is HTML-encoded before insertion. The middle element is ignored.
        foreach (var (id, _, description) in OverlayBrowserPrefs.Modules)
            list.Append("<li><a href=\"/overlay/").Append(id).Append("\">/overlay/").Append(id)
                .Append("</a> - ").Append(WebUtility.HtmlEncode(description)).Append("</li>");

        // Concatenating the StringBuilder inserts its text through ToString. The options line
        // documents the query parameters read by the overlay script, which clamps scale to 0.1–8
        // and snaps any factor within 0.005 of 1 to exactly 1 so bitmaps stay pixel-exact.
        return "<!doctype html><html><head><meta charset=\"utf-8\"><title>LanneRen browser source</title>"
             + "<style>body{font:15px/1.6 system-ui,sans-serif;background:#0b0d10;color:#e8eaed;padding:24px}a{color:#7cc4ff}code{background:#1a1d22;padding:2px 6px;border-radius:4px}</style></head>"
             + "<body><h2>LanneRen - browser source</h2><p>OBS: <b>Browser</b> source, URL <code>http://127.0.0.1:"
             + port
             + "/overlay</code>, size = game resolution.</p><ul>"
             + list
             + "</ul><p>Options: <code>?scale=1.5</code>, <code>/overlay?fit=0</code></p></body></html>";
    }
}
