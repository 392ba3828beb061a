/*
 * Holds one queue row for a file list, with name, size or status text, a thumbnail and progress,
 * and raises PropertyChanged so bound views refresh. Every settable property goes through Set,
 * which notifies only when the value actually changes. Two static helpers make thumbnails:
 * ShellThumbAsync asks the system for one and returns null on any failure, while MakeThumb decodes
 * image files itself and falls back to a disk icon.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using WRT = Windows.Storage.Streams;
using lanneren.Core;

namespace lanneren.Engine.Windows;

// Elementy kolejek (per-element progres/miniatura): wizualnie 1:1 jak Explorer w telefonie —
// miniatura zdjęcia, nazwa, rozmiar (lub status wysyłania + procent).
public sealed class MobileFileRow : INotifyPropertyChanged
{
    private string _id = "", _name = "", _sizeLabel = "", _meta = "";
    private ImageSource _thumb;
    private double _progress;
    /// <summary>
    /// The progress area starts hidden; callers set ProgressVis to show it.
    /// </summary>
    private Visibility _progressVis = Visibility.Collapsed;
    private bool _canOpen = true;

    public string Id { get => _id; set => Set(ref _id, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string SizeLabel { get => _sizeLabel; set => Set(ref _sizeLabel, value); }
    public string Meta { get => _meta; set => Set(ref _meta, value); }
    public ImageSource Thumb { get => _thumb; set => Set(ref _thumb, value); }
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public Visibility ProgressVis { get => _progressVis; set => Set(ref _progressVis, value); }
    public bool CanOpen { get => _canOpen; set => Set(ref _canOpen, value); }
    /// <summary>
    /// The tooltip texts are looked up on every read and have no change notification, so a language
    /// switch reaches the view only when the binding is re-read.
    /// </summary>
    public string TipOpen => LangExtension.Get("mobile_files_open", "Otwórz");
    public string TipFolder => LangExtension.Get("mobile_files_folder", "Pokaż w folderze");
    public string TipDelete => LangExtension.Get("mobile_files_delete", "Usuń");

    public static bool IsPicture(string name)
    {
        // A null name becomes an empty extension, which matches nothing. Case is ignored, so
        // "A.JPG" counts as a picture.
        var x = Path.GetExtension(name ?? "").ToLowerInvariant();
        return x == ".jpg" || x == ".jpeg" || x == ".png" || x == ".gif" || x == ".bmp" || x == ".webp";
    }

    // Jak Eksplorator: szybka miniatura obrazu z systemu.
    public static async Task<ImageSource> ShellThumbAsync(string path)
    {
        // Unlike MakeThumb, this returns null rather than an icon, so callers must handle a
        // missing image.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            using (var sz = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 112, ThumbnailOptions.ResizeThumbnail))
            {
                // An empty thumbnail stream is treated as no thumbnail.
                if (sz == null || sz.Size == 0) return null;
                var bi = new BitmapImage { DecodePixelWidth = 112 };
                await bi.SetSourceAsync(sz);
                return bi;
            }
        }
        catch { return null; }
    }

    public static ImageSource MakeThumb(string path, string name)
    {
        var ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        // Missing files and non-picture extensions get the 28-pixel disk icon without the file
        // being opened.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)
            || !(ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".webp"))
            return EmbeddedAssets.GetBitmap("disk.png", 28);
        try
        {
            // Odczyt przez FileStream z FileShare.ReadWrite|Delete — plik może być jeszcze otwarty (zapis w toku).
            byte[] bytes;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                bytes = new byte[fs.Length];
                int o = 0;
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full or the stream ends. If Length was 1000 but only 600 bytes arrive,
                // the array is cut to 600.
                while (o < bytes.Length)
                {
                    int r = fs.Read(bytes, o, bytes.Length - o);
                    if (r <= 0) break;
                    o += r;
                }
                if (o < bytes.Length) Array.Resize(ref bytes, o);
            }
            // The bytes are copied into memory, so the decoder never keeps the file open. The
            // writes are waited on synchronously.
            var ms = new WRT.InMemoryRandomAccessStream();
            using (var w = new WRT.DataWriter(ms.GetOutputStreamAt(0)))
            {
                w.WriteBytes(bytes);
                w.StoreAsync().AsTask().GetAwaiter().GetResult();
                w.FlushAsync().AsTask().GetAwaiter().GetResult();
            }
            // The stream is rewound so decoding starts at the first byte.
            ms.Seek(0);
            var bi = new BitmapImage { DecodePixelWidth = 112 };
            bi.SetSource(ms);
            return bi;
        }
        catch { return EmbeddedAssets.GetBitmap("disk.png", 28); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        // Equals also handles null fields. The property name comes from CallerMemberName.
        if (Equals(field, value)) return;
        field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
