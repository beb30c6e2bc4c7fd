using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AgentConfig
{
  /// <summary>
  ///   Small and Large System Icons of any file path or extension from the Windows OS.
  /// </summary>
  public static class IconManager
  {
    /// <summary>
    /// Icons are cached per extension, so all files with the same extension share one bitmap; files
    /// such as .exe that have their own icons still get the first one cached.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> _smallIconCache = new Dictionary<string, BitmapSource>();
    private static readonly Dictionary<string, BitmapSource> _largeIconCache = new Dictionary<string, BitmapSource>();

    public static BitmapSource FindBitmapSourceForFilename(string fileName, bool large)
    {
      // A null extension becomes an empty key, so paths without an extension share a single cache
      // entry.
      var ext = System.IO.Path.GetExtension(fileName) ?? ""; // Extension
      var cache = large ? _largeIconCache : _smallIconCache; // Cache
      if (cache.TryGetValue(ext, out var retBitmap))
        return retBitmap;

      var icon = IconReader.GetFileIcon(fileName,
        large ? IconReader.IconSize.Large : IconReader.IconSize.Small, false);
      retBitmap = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
        BitmapSizeOptions.FromEmptyOptions());

      // The WPF bitmap holds its own copy of the pixels, so the GDI icon can be disposed right
      // after the conversion.
      icon.Dispose();
      cache.Add(ext, retBitmap);
      return retBitmap;
    }

    private static BitmapSource ToBitmapSource(this System.Drawing.Icon icon) =>   // Bitmap extension method
      Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

    /// <summary>
    /// The source rectangle covers the icon's full width and height.
    /// </summary>
    public static BitmapSource GetBitmapForIcon(System.Drawing.Icon icon) =>   // Overload: Icon => bitmap
      Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(0, 0, icon.Width, icon.Height),
        BitmapSizeOptions.FromEmptyOptions());

    public static BitmapSource GetBitmapFromFile(string fileName, System.Drawing.Icon overwise)
    {
      using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(fileName))
        return GetBitmapForIcon(icon ?? overwise);
    }

    public static class IconReader
    {
      /// <summary>Options to specify the size of icons to return.</summary>
      public enum IconSize
      {
        /// <summary>Specify large icon - 32 pixels by 32 pixels.</summary>
        Large = 0,

        /// <summary>Specify small icon - 16 pixels by 16 pixels.</summary>
        Small = 1
      }

      /// <summary>
      /// Returns an icon for a given file extension - indicated by the name parameter.
      /// </summary>
      /// <param name="name">Filename.</param>
      /// <param name="size">Large or small</param>
      /// <param name="linkOverlay">Whether to include the link icon</param>
      /// <returns>System.Drawing.Icon</returns>
      public static System.Drawing.Icon GetFileIcon(string name, IconSize size,
        bool linkOverlay)
      {
        var shfi = new Shell32.Shfileinfo();
        // With UseFileAttributes the shell does not open the file, so the name does not have to
        // exist; only its extension and the normal-file attribute decide the icon.
        var flags = Shell32.ShgfiIcon | Shell32.ShgfiUsefileattributes;
        // Adding flags with += works only because each flag is a separate bit and none is added
        // twice.
        flags = linkOverlay ? flags += Shell32.ShgfiLinkoverlay : flags;

        flags = IconSize.Small == size ? flags += Shell32.ShgfiSmallicon : flags += Shell32.ShgfiLargeicon;

        Shell32.SHGetFileInfo(name,
          Shell32.FileAttributeNormal,
          ref shfi,
          (uint)Marshal.SizeOf(shfi),
          flags);

        // Copy (clone) the returned icon to a new object
        var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shfi.hIcon).Clone();
        // The shell-owned handle is destroyed once the managed clone exists; the clone owns its
        // own handle.
        User32Dll.DestroyIcon(shfi.hIcon); // Cleanup
        return icon;
      }
    }

    private static class Shell32
    {
      private const int MaxPath = 260;

      [DllImport("Shell32.dll")]  // Retrieves information about an object in the file system.
      // https://msdn.microsoft.com/en-us/library/windows/desktop/bb762179(v=vs.85).aspx
      public static extern nint SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref Shfileinfo psfi,
        uint cbFileInfo,
        uint uFlags);

      // Contains info about object: exe, dir, link
      public readonly struct Shfileinfo
      {
        private const int Namesize = 80;
        public readonly nint hIcon;
        private readonly int iIcon;
        private readonly uint dwAttributes;
        /// <summary>
        /// The string sizes must match the native SHFILEINFO layout, or Marshal.SizeOf reports the
        /// wrong cbFileInfo.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
        private readonly string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Namesize)]
        private readonly string szTypeName;
      };

      public const uint ShgfiIcon = 0x000000100;     // get icon
      public const uint ShgfiLinkoverlay = 0x000008000;     // add link to icon
      public const uint ShgfiLargeicon = 0x000000000;     // get large icon (32x32)
      public const uint ShgfiSmallicon = 0x000000001;     // get small icon (16x16)
      public const uint ShgfiUsefileattributes = 0x000000010;
      public const uint FileAttributeNormal = 0x00000080;
    }
  }
}
