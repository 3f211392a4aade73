#pragma warning disable CS1591

namespace FileScope.Core.Identification;

using System.Collections.Generic;

/// <summary>
/// Pairs the descriptive info with the wider lookup set. The info's Extensions list keeps only the
/// format's own extensions in their given order, while AcceptedExtensions also holds any container
/// extensions and compares case-insensitively because Define builds it with OrdinalIgnoreCase.
/// </summary>
internal sealed record KnownFileType(
	Contracts.FileTypeInfo Info,
	IReadOnlySet<string> AcceptedExtensions);

/// <summary>
/// Holds no instance state, and its entries exist only after the static fields have run from top to
/// bottom. A failing Define call, such as one with a duplicate id, makes the whole type fail to
/// initialize, so no entry is usable.
/// </summary>
internal static class KnownFileTypes
{
	/// <summary>
	/// Must stay above every entry field: static initializers run in text order and Define adds to
	/// this dictionary, so moving it below an entry would leave it null when that entry is built.
	/// Ids match exactly, so "PDF" does not find the "pdf" entry.
	/// </summary>
	private static readonly Dictionary<string, KnownFileType> s_byId = new(StringComparer.Ordinal);

	/// <summary>
	/// Returns the dictionary's live value collection rather than a copy, holding one element per
	/// Define call. Dictionary enumeration order is not part of its contract, so nothing here fixes
	/// the order in which entries come back.
	/// </summary>
	internal static IEnumerable<KnownFileType> All => s_byId.Values;

	/// <summary>
	/// Returns null for an unknown id instead of throwing. The lookup is exact and case-sensitive,
	/// so Find("zip") returns Zip while Find("ZIP") returns null.
	/// </summary>
	internal static KnownFileType? Find(string id) => s_byId.GetValueOrDefault(id);

	/// <summary>
	/// Lists every extension a ZIP-based format in this catalogue may carry and is used whole as
	/// the Zip entry's own list, so the generic ZIP entry fits a .docx or .apk name just as the
	/// specific entries do. Like every family array it must be declared above its users: a null
	/// extra list is silently skipped, and a null own list would make the HashSet constructor
	/// throw.
	/// </summary>
	private static readonly string[] s_zipFamily = new[] { ".zip", ".zipx", ".jar", ".war", ".ear", ".apk", ".aab", ".aar", ".xapk", ".ipa", ".docx", ".docm", ".dotx", ".dotm", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".xltm", ".xlam", ".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm", ".ppam", ".vsdx", ".vsdm", ".vstx", ".odt", ".ods", ".odp", ".odg", ".odf", ".ott", ".ots", ".otp", ".epub", ".xps", ".oxps", ".appx", ".appxbundle", ".msix", ".msixbundle", ".nupkg", ".snupkg", ".vsix", ".xpi", ".whl", ".kmz", ".3mf", ".cbz", ".sketch", ".usdz", ".mcpack", ".pbix" };
	/// <summary>
	/// Holds the plain ZIP extensions that each ZIP-based entry adds to its accepted set, so a
	/// workbook renamed to .zip still fits ExcelWorkbook.
	/// </summary>
	private static readonly string[] s_zipContainer = new[] { ".zip", ".zipx" };
	/// <summary>
	/// Serves as the single compound-file entry's own list. Its .db also appears under Sqlite and
	/// its .pub under Pem, so one extension can fit several entries and only ids have to be unique.
	/// </summary>
	private static readonly string[] s_compoundFamily = new[] { ".doc", ".dot", ".xls", ".xlt", ".xla", ".ppt", ".pot", ".pps", ".msi", ".msp", ".mst", ".msm", ".msg", ".pub", ".vsd", ".vss", ".vst", ".mpp", ".wps", ".db", ".ole" };
	/// <summary>
	/// Every ISO media entry adds this list as its extra list, and IsoMedia uses it whole as its
	/// own list. As a result Mp4 also accepts .mov and .heic, and Heif also accepts .mp4.
	/// </summary>
	private static readonly string[] s_isoMediaFamily = new[] { ".mp4", ".m4v", ".m4a", ".m4b", ".m4p", ".m4r", ".mov", ".qt", ".3gp", ".3g2", ".f4v", ".heic", ".heif", ".hif", ".avif", ".mj2", ".mp4v" };
	/// <summary>
	/// Matroska and WebM both add this list, so each accepts the other's extensions; for example,
	/// WebM's accepted set is .webm plus .mkv, .mka, .mks and .mk3d.
	/// </summary>
	private static readonly string[] s_matroskaFamily = new[] { ".mkv", ".webm", ".mka", ".mks", ".mk3d" };
	/// <summary>
	/// Used only as the Tiff entry's own list, with no extra list, so the camera raw extensions
	/// both appear in Tiff.Info.Extensions and are accepted.
	/// </summary>
	private static readonly string[] s_tiffFamily = new[] { ".tif", ".tiff", ".dng", ".cr2", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".pef", ".erf", ".3fr", ".kdc", ".mos", ".iiq" };

	// Executables.
	internal static readonly KnownFileType Pe = Define("pe", "Windows executable (PE)", FileScope.Contracts.FileTypeCategory.Executable, "application/vnd.microsoft.portable-executable", [".exe", ".dll", ".sys", ".scr", ".cpl", ".ocx", ".drv", ".efi", ".mui", ".com", ".ax", ".acm", ".tsp", ".node", ".pyd", ".winmd", ".msstyles", ".rll", ".mun", ".fon", ".xll", ".wll", ".tlb", ".bpl", ".dpl", ".ime", ".iec", ".vxd", ".exe_", ".dll_"]);
	/// <summary>
	/// Passes Pe's extensions as the extra list, which works only because Pe is initialized above
	/// this line. Its accepted set is its ten own extensions plus Pe's, so .efi fits here while
	/// Info.Extensions still lists only the ten; shared ones such as .exe are kept once.
	/// </summary>
	internal static readonly KnownFileType DosExecutable = Define("mz", "DOS or 16-bit Windows executable (MZ)", FileScope.Contracts.FileTypeCategory.Executable, "application/x-msdownload", [".exe", ".com", ".dll", ".drv", ".sys", ".ovl", ".fon", ".386", ".scr", ".cpl"], Pe.Info.Extensions);
	internal static readonly KnownFileType Elf = Define("elf", "ELF executable or library (Linux, Unix)", FileScope.Contracts.FileTypeCategory.Executable, "application/x-elf", [".so", ".o", ".elf", ".bin", ".axf", ".ko", ".out", ".prx", ".mod"]);
	/// <summary>
	/// Shares .o and .so with Elf, and each entry keeps its own set, so a name ending in .o fits
	/// both and the extension alone does not pick one of them.
	/// </summary>
	internal static readonly KnownFileType MachO = Define("macho", "Mach-O executable or library (macOS, iOS)", FileScope.Contracts.FileTypeCategory.Executable, "application/x-mach-binary", [".dylib", ".bundle", ".o", ".so", ".kext"]);
	internal static readonly KnownFileType JavaClass = Define("java-class", "Java class file", FileScope.Contracts.FileTypeCategory.Script, "application/java-vm", [".class"]);
	internal static readonly KnownFileType WebAssembly = Define("wasm", "WebAssembly module", FileScope.Contracts.FileTypeCategory.Script, "application/wasm", [".wasm"]);
	internal static readonly KnownFileType Dex = Define("dex", "Android Dalvik executable", FileScope.Contracts.FileTypeCategory.Script, "application/vnd.android.dex", [".dex", ".odex"]);
	/// <summary>
	/// A null media type is allowed here, as it is for OpenDocument, NuGetPackage, Cursor, IsoMedia
	/// and others. FileTypeInfo.MediaType then holds null rather than any fallback value.
	/// </summary>
	internal static readonly KnownFileType ShebangScript = Define("script", "Script with an interpreter line (#!)", FileScope.Contracts.FileTypeCategory.Script, null, [".sh", ".bash", ".py", ".pl", ".rb", ".js", ".mjs", ".php", ".zsh", ".ksh", ".csh", ".tcl", ".lua", ".awk", ".command", ".ps1"]);
	internal static readonly KnownFileType Shortcut = Define("lnk", "Windows shortcut", FileScope.Contracts.FileTypeCategory.Shortcut, "application/x-ms-shortcut", [".lnk"]);
	internal static readonly KnownFileType InternetShortcut = Define("url-shortcut", "Internet shortcut", FileScope.Contracts.FileTypeCategory.Shortcut, "application/x-mswinurl", [".url", ".website"]);
	internal static readonly KnownFileType RegistryScript = Define("reg-script", "Registry import file", FileScope.Contracts.FileTypeCategory.SystemData, "text/x-ms-regedit", [".reg"]);

	// Documents.
	internal static readonly KnownFileType Pdf = Define("pdf", "PDF document", FileScope.Contracts.FileTypeCategory.Document, "application/pdf", [".pdf", ".ai"]);
	internal static readonly KnownFileType Rtf = Define("rtf", "Rich Text Format document", FileScope.Contracts.FileTypeCategory.Document, "application/rtf", [".rtf"]);
	/// <summary>
	/// Shares .ai with Pdf, so that extension fits both entries.
	/// </summary>
	internal static readonly KnownFileType PostScript = Define("postscript", "PostScript document", FileScope.Contracts.FileTypeCategory.Document, "application/postscript", [".ps", ".eps", ".epsf", ".ai"]);
	/// <summary>
	/// Shares .eps and .epsf with PostScript; because each entry keeps its own accepted set, both
	/// entries fit the same file name.
	/// </summary>
	internal static readonly KnownFileType BinaryEps = Define("eps-binary", "Encapsulated PostScript with preview", FileScope.Contracts.FileTypeCategory.Document, "application/postscript", [".eps", ".epsf"]);
	/// <summary>
	/// Takes the compound family as its own list with no extra list, so its accepted set and
	/// Info.Extensions contain the same extensions.
	/// </summary>
	internal static readonly KnownFileType CompoundFile = Define("ole-compound", "OLE compound file (legacy Office document, Windows Installer package, Outlook message or similar)", FileScope.Contracts.FileTypeCategory.Document, "application/x-ole-storage", s_compoundFamily);
	internal static readonly KnownFileType HtmlHelp = Define("chm", "Compiled HTML Help", FileScope.Contracts.FileTypeCategory.Document, "application/vnd.ms-htmlhelp", [".chm"]);
	/// <summary>
	/// Its accepted set is .docx, .docm, .dotx, .dotm, .zip and .zipx, while Info.Extensions lists
	/// only the first four; the workbook, presentation, drawing, OpenDocument and EPUB entries
	/// below follow the same pattern.
	/// </summary>
	internal static readonly KnownFileType WordDocument = Define("ooxml-word", "Word document (Office Open XML)", FileScope.Contracts.FileTypeCategory.Document, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", [".docx", ".docm", ".dotx", ".dotm"], s_zipContainer);
	internal static readonly KnownFileType ExcelWorkbook = Define("ooxml-excel", "Excel workbook (Office Open XML)", FileScope.Contracts.FileTypeCategory.Document, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", [".xlsx", ".xlsm", ".xlsb", ".xltx", ".xltm", ".xlam"], s_zipContainer);
	internal static readonly KnownFileType PowerPointPresentation = Define("ooxml-powerpoint", "PowerPoint presentation (Office Open XML)", FileScope.Contracts.FileTypeCategory.Document, "application/vnd.openxmlformats-officedocument.presentationml.presentation", [".pptx", ".pptm", ".potx", ".potm", ".ppsx", ".ppsm", ".ppam"], s_zipContainer);
	internal static readonly KnownFileType VisioDrawing = Define("ooxml-visio", "Visio drawing (Office Open XML)", FileScope.Contracts.FileTypeCategory.Document, "application/vnd.ms-visio.drawing", [".vsdx", ".vsdm", ".vstx", ".vstm", ".vssx", ".vssm"], s_zipContainer);
	internal static readonly KnownFileType OpenDocument = Define("opendocument", "OpenDocument file", FileScope.Contracts.FileTypeCategory.Document, null, [".odt", ".ods", ".odp", ".odg", ".odf", ".odc", ".odb", ".ott", ".ots", ".otp", ".otg"], s_zipContainer);
	internal static readonly KnownFileType Epub = Define("epub", "EPUB e-book", FileScope.Contracts.FileTypeCategory.Document, "application/epub+zip", [".epub"], s_zipContainer);

	// Archives.
	internal static readonly KnownFileType Zip = Define("zip", "ZIP archive", FileScope.Contracts.FileTypeCategory.Archive, "application/zip", s_zipFamily);
	/// <summary>
	/// Like the other ZIP-based entries that follow, its own list overlaps the Zip entry's family.
	/// Extensions missing from that family, such as .jmod here, fit only this entry and not the
	/// generic Zip entry.
	/// </summary>
	internal static readonly KnownFileType Jar = Define("jar", "Java archive (JAR)", FileScope.Contracts.FileTypeCategory.Archive, "application/java-archive", [".jar", ".war", ".ear", ".jmod"], s_zipContainer);
	internal static readonly KnownFileType Apk = Define("apk", "Android application package", FileScope.Contracts.FileTypeCategory.Archive, "application/vnd.android.package-archive", [".apk", ".aab", ".xapk", ".apks"], s_zipContainer);
	internal static readonly KnownFileType AppPackage = Define("msix", "Windows app package (MSIX/AppX)", FileScope.Contracts.FileTypeCategory.Archive, "application/msix", [".msix", ".appx", ".msixbundle", ".appxbundle"], s_zipContainer);
	internal static readonly KnownFileType NuGetPackage = Define("nupkg", "NuGet package", FileScope.Contracts.FileTypeCategory.Archive, null, [".nupkg", ".snupkg"], s_zipContainer);
	internal static readonly KnownFileType VsixPackage = Define("vsix", "Visual Studio extension", FileScope.Contracts.FileTypeCategory.Archive, null, [".vsix"], s_zipContainer);
	internal static readonly KnownFileType SevenZip = Define("7z", "7-Zip archive", FileScope.Contracts.FileTypeCategory.Archive, "application/x-7z-compressed", [".7z"]);
	internal static readonly KnownFileType Rar = Define("rar", "RAR archive", FileScope.Contracts.FileTypeCategory.Archive, "application/vnd.rar", [".rar", ".r00", ".cbr"]);
	/// <summary>
	/// Includes .svgz, which the Svg entry also lists, so a compressed SVG name fits both gzip and
	/// SVG.
	/// </summary>
	internal static readonly KnownFileType Gzip = Define("gzip", "gzip-compressed data", FileScope.Contracts.FileTypeCategory.Archive, "application/gzip", [".gz", ".tgz", ".gzip", ".svgz", ".emz", ".wmz"]);
	internal static readonly KnownFileType Bzip2 = Define("bzip2", "bzip2-compressed data", FileScope.Contracts.FileTypeCategory.Archive, "application/x-bzip2", [".bz2", ".tbz2", ".tbz", ".bz"]);
	internal static readonly KnownFileType Xz = Define("xz", "XZ-compressed data", FileScope.Contracts.FileTypeCategory.Archive, "application/x-xz", [".xz", ".txz"]);
	internal static readonly KnownFileType Zstandard = Define("zstd", "Zstandard-compressed data", FileScope.Contracts.FileTypeCategory.Archive, "application/zstd", [".zst", ".tzst", ".zstd"]);
	internal static readonly KnownFileType Lz4 = Define("lz4", "LZ4-compressed data", FileScope.Contracts.FileTypeCategory.Archive, "application/x-lz4", [".lz4"]);
	internal static readonly KnownFileType Tar = Define("tar", "TAR archive", FileScope.Contracts.FileTypeCategory.Archive, "application/x-tar", [".tar", ".ova"]);
	internal static readonly KnownFileType Cabinet = Define("cab", "Microsoft Cabinet archive", FileScope.Contracts.FileTypeCategory.Archive, "application/vnd.ms-cab-compressed", [".cab", ".msu", ".ppkg", ".snp"]);
	internal static readonly KnownFileType ArArchive = Define("ar", "ar archive or static library", FileScope.Contracts.FileTypeCategory.Archive, "application/x-archive", [".a", ".lib", ".ar", ".deb"]);
	/// <summary>
	/// Shares .deb with ArArchive, which is declared just above, so a .deb name fits both entries.
	/// </summary>
	internal static readonly KnownFileType DebianPackage = Define("deb", "Debian package", FileScope.Contracts.FileTypeCategory.Archive, "application/vnd.debian.binary-package", [".deb", ".udeb"]);
	internal static readonly KnownFileType Rpm = Define("rpm", "RPM package", FileScope.Contracts.FileTypeCategory.Archive, "application/x-rpm", [".rpm"]);
	internal static readonly KnownFileType ChromeExtension = Define("crx", "Chrome extension package", FileScope.Contracts.FileTypeCategory.Archive, "application/x-chrome-extension", [".crx"]);

	// Disk images.
	internal static readonly KnownFileType Iso9660 = Define("iso9660", "ISO 9660 disc image", FileScope.Contracts.FileTypeCategory.DiskImage, "application/x-iso9660-image", [".iso", ".img", ".cdr"]);
	/// <summary>
	/// Shares .iso and .img with Iso9660, so those names fit both disc image entries.
	/// </summary>
	internal static readonly KnownFileType Udf = Define("udf", "UDF disc image", FileScope.Contracts.FileTypeCategory.DiskImage, "application/x-udf-image", [".iso", ".img", ".udf"]);
	internal static readonly KnownFileType Vhd = Define("vhd", "Virtual hard disk (VHD)", FileScope.Contracts.FileTypeCategory.DiskImage, "application/x-vhd", [".vhd", ".avhd"]);
	internal static readonly KnownFileType Vhdx = Define("vhdx", "Virtual hard disk (VHDX)", FileScope.Contracts.FileTypeCategory.DiskImage, "application/x-vhdx", [".vhdx", ".avhdx"]);
	internal static readonly KnownFileType WindowsImage = Define("wim", "Windows imaging file (WIM)", FileScope.Contracts.FileTypeCategory.DiskImage, "application/x-ms-wim", [".wim", ".esd", ".swm"]);

	// Images.
	internal static readonly KnownFileType Png = Define("png", "PNG image", FileScope.Contracts.FileTypeCategory.Image, "image/png", [".png", ".apng"]);
	internal static readonly KnownFileType Jpeg = Define("jpeg", "JPEG image", FileScope.Contracts.FileTypeCategory.Image, "image/jpeg", [".jpg", ".jpeg", ".jpe", ".jfif", ".pjpeg", ".pjp", ".thm"]);
	internal static readonly KnownFileType Gif = Define("gif", "GIF image", FileScope.Contracts.FileTypeCategory.Image, "image/gif", [".gif"]);
	internal static readonly KnownFileType Bmp = Define("bmp", "BMP image", FileScope.Contracts.FileTypeCategory.Image, "image/bmp", [".bmp", ".dib", ".rle"]);
	internal static readonly KnownFileType Tiff = Define("tiff", "TIFF image (or camera raw)", FileScope.Contracts.FileTypeCategory.Image, "image/tiff", s_tiffFamily);
	internal static readonly KnownFileType WebP = Define("webp", "WebP image", FileScope.Contracts.FileTypeCategory.Image, "image/webp", [".webp"]);
	internal static readonly KnownFileType Icon = Define("ico", "Windows icon", FileScope.Contracts.FileTypeCategory.Image, "image/vnd.microsoft.icon", [".ico"]);
	internal static readonly KnownFileType Cursor = Define("cur", "Windows cursor", FileScope.Contracts.FileTypeCategory.Image, null, [".cur"]);
	internal static readonly KnownFileType Photoshop = Define("psd", "Photoshop image", FileScope.Contracts.FileTypeCategory.Image, "image/vnd.adobe.photoshop", [".psd", ".psb"]);
	/// <summary>
	/// Its accepted set is its three own extensions plus the whole ISO media family, so .mov and
	/// .mp4 also fit, while Info.Extensions keeps only .heic, .heif and .hif.
	/// </summary>
	internal static readonly KnownFileType Heif = Define("heif", "HEIF image", FileScope.Contracts.FileTypeCategory.Image, "image/heif", [".heic", ".heif", ".hif"], s_isoMediaFamily);
	internal static readonly KnownFileType Avif = Define("avif", "AVIF image", FileScope.Contracts.FileTypeCategory.Image, "image/avif", [".avif"], s_isoMediaFamily);
	internal static readonly KnownFileType Jpeg2000 = Define("jp2", "JPEG 2000 image", FileScope.Contracts.FileTypeCategory.Image, "image/jp2", [".jp2", ".j2k", ".jpf", ".jpx", ".jpm"]);
	internal static readonly KnownFileType JpegXl = Define("jxl", "JPEG XL image", FileScope.Contracts.FileTypeCategory.Image, "image/jxl", [".jxl"]);
	internal static readonly KnownFileType Emf = Define("emf", "Windows enhanced metafile", FileScope.Contracts.FileTypeCategory.Image, "image/emf", [".emf"]);
	internal static readonly KnownFileType Wmf = Define("wmf", "Windows metafile", FileScope.Contracts.FileTypeCategory.Image, "image/wmf", [".wmf"]);
	internal static readonly KnownFileType Dds = Define("dds", "DirectDraw surface", FileScope.Contracts.FileTypeCategory.Image, "image/vnd-ms.dds", [".dds"]);
	internal static readonly KnownFileType AppleIcon = Define("icns", "Apple icon image", FileScope.Contracts.FileTypeCategory.Image, "image/icns", [".icns"]);

	// Audio.
	internal static readonly KnownFileType Mp3 = Define("mp3", "MP3 audio", FileScope.Contracts.FileTypeCategory.Audio, "audio/mpeg", [".mp3", ".mp2", ".mpga"]);
	internal static readonly KnownFileType Flac = Define("flac", "FLAC audio", FileScope.Contracts.FileTypeCategory.Audio, "audio/flac", [".flac"]);
	internal static readonly KnownFileType Ogg = Define("ogg", "Ogg media", FileScope.Contracts.FileTypeCategory.Audio, "application/ogg", [".ogg", ".oga", ".ogv", ".opus", ".spx", ".ogx"]);
	internal static readonly KnownFileType Wave = Define("wav", "WAVE audio", FileScope.Contracts.FileTypeCategory.Audio, "audio/wav", [".wav", ".wave"]);
	internal static readonly KnownFileType Aiff = Define("aiff", "AIFF audio", FileScope.Contracts.FileTypeCategory.Audio, "audio/aiff", [".aif", ".aiff", ".aifc"]);
	internal static readonly KnownFileType Midi = Define("midi", "MIDI music", FileScope.Contracts.FileTypeCategory.Audio, "audio/midi", [".mid", ".midi", ".kar", ".rmi"]);
	internal static readonly KnownFileType Amr = Define("amr", "AMR audio", FileScope.Contracts.FileTypeCategory.Audio, "audio/amr", [".amr"]);

	// Video.
	internal static readonly KnownFileType Asf = Define("asf", "Windows Media file (ASF)", FileScope.Contracts.FileTypeCategory.Video, "video/x-ms-asf", [".wmv", ".wma", ".asf"]);
	internal static readonly KnownFileType Mp4 = Define("mp4", "MPEG-4 media", FileScope.Contracts.FileTypeCategory.Video, "video/mp4", [".mp4", ".m4v", ".m4a", ".m4b", ".m4p", ".m4r", ".f4v"], s_isoMediaFamily);
	internal static readonly KnownFileType QuickTime = Define("quicktime", "QuickTime movie", FileScope.Contracts.FileTypeCategory.Video, "video/quicktime", [".mov", ".qt"], s_isoMediaFamily);
	internal static readonly KnownFileType ThirdGenerationPartnership = Define("3gp", "3GPP media", FileScope.Contracts.FileTypeCategory.Video, "video/3gpp", [".3gp", ".3g2"], s_isoMediaFamily);
	/// <summary>
	/// Uses the family as its own list without an extra list, so Info.Extensions shows all
	/// seventeen family extensions and the accepted set holds exactly those.
	/// </summary>
	internal static readonly KnownFileType IsoMedia = Define("iso-media", "ISO base media file (MP4 family)", FileScope.Contracts.FileTypeCategory.Video, null, s_isoMediaFamily);
	internal static readonly KnownFileType Matroska = Define("matroska", "Matroska media", FileScope.Contracts.FileTypeCategory.Video, "video/x-matroska", [".mkv", ".mka", ".mks", ".mk3d"], s_matroskaFamily);
	internal static readonly KnownFileType WebM = Define("webm", "WebM media", FileScope.Contracts.FileTypeCategory.Video, "video/webm", [".webm"], s_matroskaFamily);
	internal static readonly KnownFileType Avi = Define("avi", "AVI video", FileScope.Contracts.FileTypeCategory.Video, "video/x-msvideo", [".avi", ".divx"]);
	internal static readonly KnownFileType Flv = Define("flv", "Flash video", FileScope.Contracts.FileTypeCategory.Video, "video/x-flv", [".flv"]);
	/// <summary>
	/// Its .mod is also listed by Elf, so that extension fits both entries.
	/// </summary>
	internal static readonly KnownFileType MpegProgramStream = Define("mpeg-ps", "MPEG program stream", FileScope.Contracts.FileTypeCategory.Video, "video/mpeg", [".mpg", ".mpeg", ".vob", ".mpe", ".m2p", ".mod"]);
	internal static readonly KnownFileType MpegTransportStream = Define("mpeg-ts", "MPEG transport stream", FileScope.Contracts.FileTypeCategory.Video, "video/mp2t", [".ts", ".mts", ".m2ts", ".tsv", ".tsa"]);

	// Fonts.
	internal static readonly KnownFileType TrueType = Define("truetype", "TrueType font", FileScope.Contracts.FileTypeCategory.Font, "font/ttf", [".ttf", ".tte", ".dfont"]);
	/// <summary>
	/// Shares .ttf with TrueType, so a .ttf name fits both font entries.
	/// </summary>
	internal static readonly KnownFileType OpenType = Define("opentype", "OpenType font", FileScope.Contracts.FileTypeCategory.Font, "font/otf", [".otf", ".ttf"]);
	internal static readonly KnownFileType FontCollection = Define("ttc", "TrueType font collection", FileScope.Contracts.FileTypeCategory.Font, "font/collection", [".ttc", ".otc"]);
	internal static readonly KnownFileType Woff = Define("woff", "WOFF web font", FileScope.Contracts.FileTypeCategory.Font, "font/woff", [".woff"]);
	internal static readonly KnownFileType Woff2 = Define("woff2", "WOFF2 web font", FileScope.Contracts.FileTypeCategory.Font, "font/woff2", [".woff2"]);

	// Data.
	internal static readonly KnownFileType Sqlite = Define("sqlite", "SQLite database", FileScope.Contracts.FileTypeCategory.Database, "application/vnd.sqlite3", [".sqlite", ".sqlite3", ".db", ".db3", ".sdb", ".s3db", ".sqlitedb"]);
	internal static readonly KnownFileType AccessDatabase = Define("access", "Microsoft Access database", FileScope.Contracts.FileTypeCategory.Database, "application/x-msaccess", [".mdb", ".accdb", ".mde", ".accde"]);
	internal static readonly KnownFileType OutlookDataFile = Define("pst", "Outlook data file", FileScope.Contracts.FileTypeCategory.Database, "application/vnd.ms-outlook", [".pst", ".ost"]);
	/// <summary>
	/// Shares .reg with RegistryScript, and both entries carry the SystemData category.
	/// </summary>
	internal static readonly KnownFileType RegistryHive = Define("registry-hive", "Windows registry hive", FileScope.Contracts.FileTypeCategory.SystemData, null, [".dat", ".hve", ".hiv", ".reg", ".sav"]);
	internal static readonly KnownFileType EventLog = Define("evtx", "Windows event log", FileScope.Contracts.FileTypeCategory.SystemData, null, [".evtx"]);
	internal static readonly KnownFileType Minidump = Define("minidump", "Windows memory dump", FileScope.Contracts.FileTypeCategory.SystemData, "application/x-dmp", [".dmp", ".mdmp", ".hdmp"]);

	// Text and markup.
	internal static readonly KnownFileType Xml = Define("xml", "XML document", FileScope.Contracts.FileTypeCategory.Text, "application/xml", [".xml", ".xaml", ".config", ".csproj", ".props", ".targets", ".xsd", ".xsl", ".xslt", ".plist", ".manifest", ".resx", ".svg", ".rss", ".atom"]);
	/// <summary>
	/// Shares .svg with Xml and .svgz with Gzip, so those names fit more than one entry.
	/// </summary>
	internal static readonly KnownFileType Svg = Define("svg", "SVG image", FileScope.Contracts.FileTypeCategory.Image, "image/svg+xml", [".svg", ".svgz"]);
	internal static readonly KnownFileType Html = Define("html", "HTML document", FileScope.Contracts.FileTypeCategory.Document, "text/html", [".html", ".htm", ".xhtml", ".hta", ".mht", ".shtml"]);
	/// <summary>
	/// Shares .pub with the compound-file entry.
	/// </summary>
	internal static readonly KnownFileType Pem = Define("pem", "PEM-encoded certificate or key", FileScope.Contracts.FileTypeCategory.Text, "application/x-pem-file", [".pem", ".crt", ".cer", ".key", ".csr", ".pub", ".p7b", ".asc", ".gpg", ".sig"]);
	internal static readonly KnownFileType Text = Define("text", "Text", FileScope.Contracts.FileTypeCategory.Text, "text/plain", [".txt"]);

	/// <summary>
	/// Creates one entry, registers it under its id and returns it, so every named field and the
	/// dictionary hold the same instance. The id must be unique, and extensions must not be null;
	/// alsoAccepted may be null.
	/// </summary>
	private static KnownFileType Define(string id, string name, Contracts.FileTypeCategory category, string? mediaType, IReadOnlyList<string> extensions, IReadOnlyList<string>? alsoAccepted = null)
	{
		// Case-insensitive, so ".DOCX" matches ".docx"; an extension repeated in either list is
		// stored only once.
		var accepted = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
		// Merges the container's extensions; for WordDocument this adds .zip and .zipx to its four
		// own extensions.
		if (alsoAccepted is not null) accepted.UnionWith(alsoAccepted);

		// Extensions takes a new array copied from the own list, keeping its order, case and any
		// repeats, so the shared family arrays are never handed out through Info.
		var fileType = new KnownFileType(
			new FileScope.Contracts.FileTypeInfo
			{
				Id = id,
				Name = name,
				Category = category,
				MediaType = mediaType,
				Extensions = extensions.ToArray(),
			},
			accepted);
		// Dictionary.Add throws on a duplicate id rather than replacing the first entry, so a
		// repeated id stops the catalogue from initializing at all.
		s_byId.Add(id, fileType);
		return fileType;
	}
}
#pragma warning restore CS1591
