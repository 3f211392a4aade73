/*
 * Checks a Header's leading bytes against fixed signatures for images, audio, video and fonts, and
 * appends a Candidate for each match to the caller's list. Detect runs five groups in a fixed
 * order and never stops early, so one file can gain several candidates, listed in the order of the
 * checks. Most matches are High; short magic values and structural guesses are added as Medium or
 * Low instead, and each evidence string names the bytes that matched.
 */
using System.Globalization;

namespace FileScope.Core.Identification;

/// <summary>Identifies image, audio, video, and font formats from their first bytes.</summary>
internal static class MediaRules
{
    internal static void Detect(scoped in Header header, List<Candidate> candidates)
    {
        DetectImages(in header, candidates);
        DetectRiffAndIff(in header, candidates);
        DetectIsoMedia(in header, candidates);
        DetectAudioVideo(in header, candidates);
        DetectFonts(in header, candidates);
    }

    private static void DetectImages(scoped in Header header, List<Candidate> candidates)
    {
        if (header.StartsWith([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
        {
            candidates.Add(High(KnownFileTypes.Png, "Starts with the PNG signature \"\\x89PNG\\r\\n\\x1A\\n\"."));
        }

        // Only three bytes are required: the two-byte start-of-image marker and the 0xFF that
        // opens whichever marker follows.
        if (header.StartsWith([0xFF, 0xD8, 0xFF]))
        {
            candidates.Add(High(KnownFileTypes.Jpeg, "Starts with the JPEG start-of-image marker 0xFFD8 followed by another marker."));
        }

        if (header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8))
        {
            candidates.Add(High(KnownFileTypes.Gif, "Starts with the GIF signature \"" + header.AsciiAt(0, 6) + "\"."));
        }

        // Bitmaps: "BM", zero reserved bytes, then a bitmap header of a known size.
        if (header.StartsWith("BM"u8) && header.TryUInt32LittleEndian(14, out var dibSize)
            && dibSize is 12 or 16 or 40 or 52 or 56 or 64 or 108 or 124 && header.TryUInt32LittleEndian(6, out var reserved) && reserved == 0)
        {
            // The header size at offset 14 and the four reserved bytes at offset 6 are both read
            // little-endian; for a 40-byte header the evidence ends "and a 40-byte bitmap header."
            candidates.Add(High(KnownFileTypes.Bmp, "Starts with \"BM\", zero reserved bytes and a " + dibSize.ToString(CultureInfo.InvariantCulture) + "-byte bitmap header."));
        }

        if (header.StartsWith("II*\0"u8) || header.StartsWith("MM\0*"u8))
        {
            // "II" marks little-endian order and "MM" big-endian; in both, the next two bytes hold
            // 42 ('*' is 0x2A) written in that byte order.
            candidates.Add(High(KnownFileTypes.Tiff, "Starts with the TIFF byte-order mark \"" + header.AsciiAt(0, 2) + "\" and the value 42."));
        }

        DetectIconDirectory(in header, candidates);

        if (header.StartsWith("8BPS"u8) && header.TryUInt16BigEndian(4, out var photoshopVersion) && photoshopVersion is 1 or 2)
        {
            candidates.Add(High(KnownFileTypes.Photoshop, "Starts with the Photoshop signature \"8BPS\"."));
        }

        // Two forms are accepted: the 12-byte signature box of the container, or a bare codestream
        // that begins with these four marker bytes.
        if (header.StartsWith([0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A, 0x87, 0x0A]))
        {
            candidates.Add(High(KnownFileTypes.Jpeg2000, "Starts with the JPEG 2000 signature box."));
        }
        else if (header.StartsWith([0xFF, 0x4F, 0xFF, 0x51]))
        {
            candidates.Add(High(KnownFileTypes.Jpeg2000, "Starts with a JPEG 2000 codestream marker."));
        }

        if (header.StartsWith([0xFF, 0x0A]) || header.StartsWith([0x00, 0x00, 0x00, 0x0C, 0x4A, 0x58, 0x4C, 0x20, 0x0D, 0x0A, 0x87, 0x0A]))
        {
            // Both forms are tested again here only to set the confidence: the bare two-byte
            // codestream signature is Medium, while the 12-byte container box is High.
            candidates.Add(new(KnownFileTypes.JpegXl,
                header.StartsWith([0xFF, 0x0A]) ? IdentificationConfidence.Medium : IdentificationConfidence.High, 0,
                "Starts with a JPEG XL signature."));
        }

        // The first four bytes are a little-endian record type of 1, and " EMF" must also sit at
        // offset 40 of that record.
        if (header.StartsWith("\x01\x00\x00\x00"u8) && header.HasAt(40, " EMF"u8))
        {
            candidates.Add(High(KnownFileTypes.Emf, "Starts with an enhanced metafile header record with \" EMF\" at offset 40."));
        }

        if (header.StartsWith([0xD7, 0xCD, 0xC6, 0x9A]))
        {
            // These four bytes, read little-endian, form the key 0x9AC6CDD7 named in the evidence.
            candidates.Add(High(KnownFileTypes.Wmf, "Starts with the placeable metafile key 0x9AC6CDD7."));
        }

        if (header.StartsWith("DDS "u8) && header.TryUInt32LittleEndian(4, out var ddsHeaderSize) && ddsHeaderSize == 124)
        {
            candidates.Add(High(KnownFileTypes.Dds, "Starts with \"DDS \" and a 124-byte surface header."));
        }

        // The big-endian length at offset 4 must equal FileLength exactly, so a 2048-byte file
        // needs the bytes 00 00 08 00 there.
        if (header.StartsWith("icns"u8) && header.TryUInt32BigEndian(4, out var icnsLength) && icnsLength == header.FileLength)
        {
            candidates.Add(High(KnownFileTypes.AppleIcon, "Starts with \"icns\" and a length field equal to the file size."));
        }
    }

    /// <summary>
    /// Recognises icon and cursor directories, whose four-byte starts differ only in the type word,
    /// and adds at most one Medium candidate.
    /// </summary>
    private static void DetectIconDirectory(scoped in Header header, List<Candidate> candidates)
    {
        var isIcon = header.StartsWith("\x00\x00\x01\x00"u8);
        var isCursor = header.StartsWith("\x00\x00\x02\x00"u8);
        // && binds tighter than ||, so this returns when neither signature matched, when the count
        // at offset 4 cannot be read, or when it is 0 or above 256.
        if (!isIcon && !isCursor || !header.TryUInt16LittleEndian(4, out var count) || count == 0 || count > 256)
        {
            return;
        }

        // Offsets 9, 14 and 18 fall inside the first 16-byte directory entry, which follows the
        // 6-byte header. The first image must start beyond all entries and before FileLength: with
        // a count of 2 its offset must be at least 6 + 16 * 2 = 38.
        if (!header.TryByte(9, out var reserved) || reserved != 0
            || !header.TryUInt32LittleEndian(14, out var firstImageLength) || firstImageLength == 0
            || !header.TryUInt32LittleEndian(18, out var firstImageOffset)
            || firstImageOffset < 6 + 16u * count || firstImageOffset >= header.FileLength)
        {
            return;
        }

        candidates.Add(new(isIcon ? KnownFileTypes.Icon : KnownFileTypes.Cursor, IdentificationConfidence.Medium, 0,
            "Starts with a " + (isIcon ? "icon" : "cursor") + " directory of "
            + count.ToString(CultureInfo.InvariantCulture) + " image(s) whose first entry points inside the file."));
    }

    private static void DetectRiffAndIff(scoped in Header header, List<Candidate> candidates)
    {
        if (header.StartsWith("RIFF"u8))
        {
            // The form code sits at offset 8, after the four-byte chunk size; only WAVE, "AVI "
            // and WEBP produce a candidate, and any other form adds nothing.
            var form = header.AsciiAt(8, 4);
            var type = form switch
            {
                "WAVE" => KnownFileTypes.Wave,
                "AVI " => KnownFileTypes.Avi,
                "WEBP" => KnownFileTypes.WebP,
                _ => null,
            };
            if (type is not null)
            {
                candidates.Add(High(type, "Starts with a RIFF container of form \"" + form + "\"."));
            }
        }

        if (header.StartsWith("FORM"u8) && (header.HasAt(8, "AIFF"u8) || header.HasAt(8, "AIFC"u8)))
        {
            candidates.Add(High(KnownFileTypes.Aiff, "Starts with an IFF container of form \"" + header.AsciiAt(8, 4) + "\"."));
        }
    }

    private static void DetectIsoMedia(scoped in Header header, List<Candidate> candidates)
    {
        // An ISO base media file starts with a box: a length, then "ftyp" followed by a brand.
        if (!header.HasAt(4, "ftyp"u8) || !header.TryUInt32BigEndian(0, out var length) || length < 16 || length > 4096)
        {
            // Reached both when there is no "ftyp" box and when its length lies outside 16 to
            // 4096; in the second case offset 4 holds "ftyp", so none of these names can match and
            // nothing is added.
            if (header.HasAt(4, "moov"u8) || header.HasAt(4, "mdat"u8) || header.HasAt(4, "wide"u8))
            {
                candidates.Add(new(KnownFileTypes.QuickTime, IdentificationConfidence.Medium, 0,
                    "Starts with a \"" + header.AsciiAt(4, 4) + "\" box, as older QuickTime files do."));
            }

            return;
        }

        // The major brand is the four bytes right after "ftyp"; "M4A " maps to Mp4, "3gp4" takes
        // the "3g" guard, and any unlisted brand falls back to the generic IsoMedia type.
        var brand = header.AsciiAt(8, 4);
        var kind = brand switch
        {
            "heic" or "hevc" or "heix" or "hevx" or "heim" or "heis" or "mif1" or "msf1" => KnownFileTypes.Heif,
            "avis" or "avif" => KnownFileTypes.Avif,
            "qt  " => KnownFileTypes.QuickTime,
            _ when brand.StartsWith("3g", StringComparison.Ordinal) => KnownFileTypes.ThirdGenerationPartnership,
            "isom" or "iso2" or "mp42" or "iso4" or "iso5" or "iso6" or "mp41" or "mp71" or "avc1"
                or "M4A " or "M4B " or "M4P " or "M4V " or "f4v " or "M4VH" or "M4VP" or "dash" or "MSNV" or "NDAS" => KnownFileTypes.Mp4,
            _ => KnownFileTypes.IsoMedia,
        };
        candidates.Add(High(kind, "Starts with an ISO media \"ftyp\" box with the brand \"" + brand + "\"."));
    }

    private static void DetectAudioVideo(scoped in Header header, List<Candidate> candidates)
    {
        // ID3v2 versions 2 to 4 are accepted from the byte at offset 3; the tag only suggests MP3,
        // hence Medium.
        if (header.StartsWith("ID3"u8) && header.TryByte(3, out var id3Version) && id3Version is >= 2 and <= 4)
        {
            candidates.Add(new(KnownFileTypes.Mp3, IdentificationConfidence.Medium, 0,
                "Starts with an ID3v2." + id3Version.ToString(CultureInfo.InvariantCulture) + " tag, which normally precedes MP3 audio."));
        }
        else if (IsMpegAudioFrameHeader(in header))
        {
            // A bare frame header is tried only when no ID3 tag was found, and it matches by
            // chance more easily, so it is only Low.
            candidates.Add(new(KnownFileTypes.Mp3, IdentificationConfidence.Low, 0,
                "Starts with what looks like an MPEG audio frame header."));
        }

        if (header.StartsWith("fLaC"u8))
        {
            candidates.Add(High(KnownFileTypes.Flac, "Starts with the FLAC signature \"fLaC\"."));
        }

        if (header.StartsWith("OggS\0"u8))
        {
            candidates.Add(High(KnownFileTypes.Ogg, "Starts with the Ogg page signature \"OggS\"."));
        }

        if (header.StartsWith("MThd\0\0\0\x06"u8))
        {
            candidates.Add(High(KnownFileTypes.Midi, "Starts with the MIDI header chunk \"MThd\"."));
        }

        if (header.StartsWith("#!AMR"u8))
        {
            candidates.Add(High(KnownFileTypes.Amr, "Starts with the AMR signature \"#!AMR\"."));
        }

        if (header.StartsWith([0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C]))
        {
            candidates.Add(High(KnownFileTypes.Asf, "Starts with the ASF header object GUID."));
        }

        if (header.StartsWith([0x1A, 0x45, 0xDF, 0xA3]))
        {
            // Both document type names are searched for past offset 0 within the first 64 bytes;
            // if both appear WebM wins, and an EBML file naming neither adds no candidate.
            var isWebM = header.IndexOf("webm"u8, limit: 64) > 0;
            var isMatroska = header.IndexOf("matroska"u8, limit: 64) > 0;
            if (isWebM || isMatroska)
            {
                candidates.Add(High(isWebM ? KnownFileTypes.WebM : KnownFileTypes.Matroska,
                    "Starts with an EBML header whose document type is \"" + (isWebM ? "webm" : "matroska") + "\"."));
            }
        }

        if (header.StartsWith("FLV\x01"u8))
        {
            candidates.Add(High(KnownFileTypes.Flv, "Starts with the Flash video signature \"FLV\\x01\"."));
        }

        if (header.StartsWith([0x00, 0x00, 0x01, 0xBA]))
        {
            candidates.Add(new(KnownFileTypes.MpegProgramStream, IdentificationConfidence.Medium, 0,
                "Starts with an MPEG program stream pack header 0x000001BA."));
        }

        // At least 752 bytes (four 188-byte packets) are required, so offsets 188, 376 and 564 can
        // be indexed directly; all four packet starts must carry the sync byte.
        if (header.TryByte(0, out var transportByte) && transportByte == 0x47 && header.Length >= 188 * 4
            && header.Bytes[188] == 0x47 && header.Bytes[376] == 0x47 && header.Bytes[564] == 0x47)
        {
            candidates.Add(new(KnownFileTypes.MpegTransportStream, IdentificationConfidence.Medium, 0,
                "Has the MPEG transport stream sync byte 0x47 every 188 bytes."));
        }
    }

    // An MPEG audio frame begins with eleven set bits; check that the rate and layer fields are valid too.
    private static bool IsMpegAudioFrameHeader(scoped in Header header)
    {
        if (!header.TryUInt32BigEndian(0, out var word))
        {
            return false;
        }

        // The fields come from the first four bytes read big-endian. For example 0xFFFB9064 gives
        // sync 0x7FF, version 3, layer 1, bitrate index 9 and sample-rate index 0, so it passes.
        var sync = word >> 21;
        var version = (int)((word >> 19) & 3);
        var layer = (int)((word >> 17) & 3);
        var bitrateIndex = (int)((word >> 12) & 0xf);
        var sampleRateIndex = (int)((word >> 10) & 3);
        // Version value 1, layer 0, bitrate indexes 0 and 15 and sample-rate index 3 are all
        // rejected, which filters out most random runs of set bits.
        return sync == 0x7ff && version != 1 && layer is >= 1 and <= 3
            && bitrateIndex is > 0 and < 15 && sampleRateIndex != 3;
    }

    private static void DetectFonts(scoped in Header header, List<Candidate> candidates)
    {
        // A TrueType font: the 1.0 version, a sane table count, and the matching search parameters.
        if (header.StartsWith("\x00\x01\x00\x00"u8) && header.TryUInt16BigEndian(4, out var tables)
            && tables is >= 4 and <= 64 && header.TryUInt16BigEndian(6, out var searchRange)
            && searchRange == 16 * (1 << (int)Math.Log2(tables)))
        {
            // The table count at offset 4 must be 4 to 64, and searchRange must be 16 times the
            // largest power of two not above it: for 12 tables Log2 gives 3.58, truncated to 3, so
            // searchRange must be 16 * 8 = 128.
            candidates.Add(new(KnownFileTypes.TrueType, IdentificationConfidence.Medium, 0,
                "Starts with the TrueType version 1.0 and a consistent table directory of " + tables.ToString(CultureInfo.InvariantCulture) + " tables."));
        }

        // The OTTO, ttcf, wOFF and wOF2 tags are taken as High on their own, with no further field
        // checks.
        if (header.StartsWith("OTTO"u8))
        {
            candidates.Add(High(KnownFileTypes.OpenType, "Starts with the OpenType (CFF) signature \"OTTO\"."));
        }

        if (header.StartsWith("ttcf"u8))
        {
            candidates.Add(High(KnownFileTypes.FontCollection, "Starts with the font collection signature \"ttcf\"."));
        }

        if (header.StartsWith("wOFF"u8))
        {
            candidates.Add(High(KnownFileTypes.Woff, "Starts with the WOFF signature \"wOFF\"."));
        }

        if (header.StartsWith("wOF2"u8))
        {
            candidates.Add(High(KnownFileTypes.Woff2, "Starts with the WOFF2 signature \"wOF2\"."));
        }
    }

    private static Candidate High(KnownFileType type, string evidence) => new(type, IdentificationConfidence.High, 0, evidence);
}
