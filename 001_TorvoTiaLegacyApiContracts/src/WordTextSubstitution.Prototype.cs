using System.Collections.Immutable;
using System.Xml.Linq;

namespace TorvoTia.LegacyApi.Contracts;

public static partial class WordTextSubstitution
{
    /// <summary>
    /// The prototype marker is a content control placed directly in a table whose content is
    /// exactly one row. Null when the marker wraps anything else.
    /// </summary>
    static XElement? ReadPrototypeRow(XElement marker) =>
        marker.Elements(W + "sdtContent").ToArray() is [var content] &&
        content.Elements().ToArray() is [var row] && row.Name == W + "tr"
            ? row
            : null;

    /// <summary>
    /// Content controls below scope that carry the tag, in document order.
    /// </summary>
    static IEnumerable<XElement> TaggedControls(XElement scope, string tag) =>
        scope.Descendants(W + "sdt").Where(control =>
            ControlTags(control).Contains(tag, StringComparer.Ordinal));

    /// <summary>
    /// Checks the repeat profile, then finds the one prototype control across the stories and, for a
    /// detail repeat, the one detail control inside a nested table of that row. Both rows are
    /// validated before any document change.
    /// </summary>
    static WordTextDiagnostic? FindPrototype(
        IEnumerable<XElement> stories,
        WordTableRowRepeat repeat,
        out XElement? prototype,
        out int storyIndex,
        out XElement? detailMarker)
    {
        prototype = null;
        storyIndex = -1;
        detailMarker = null;
        var detail = repeat.Detail;
        // Items, bindings and the per-parent detail lists are indexed by item, so their shapes must
        // agree before any row is filled.
        if (string.IsNullOrWhiteSpace(repeat.PrototypeTag) || repeat.Bindings.IsDefault ||
            repeat.Items.IsDefault ||
            (detail is not null && (string.IsNullOrWhiteSpace(detail.PrototypeTag) ||
                detail.PrototypeTag == repeat.PrototypeTag || detail.Bindings.IsDefault ||
                detail.ItemsByParent.IsDefault || detail.ItemsByParent.Length != repeat.Items.Length)))
            return new(WordTextIssue.InvalidRepeatProfile);
        if (repeat.Picture is { } picture && (string.IsNullOrWhiteSpace(picture.Tag) ||
            repeat.ItemImages.IsDefault || repeat.ItemImages.Length != repeat.Items.Length))
            return new(WordTextIssue.InvalidPictureBinding) { Field = picture.Tag };
        if (detail?.Picture is { } detailPicture && (string.IsNullOrWhiteSpace(detailPicture.Tag) ||
            detail.ImagesByParent.IsDefault || detail.ImagesByParent.Length != repeat.Items.Length))
            return new(WordTextIssue.InvalidPictureBinding) { Field = detailPicture.Tag };

        var matches = stories
            .SelectMany((story, index) => TaggedControls(story, repeat.PrototypeTag)
                .Select(control => (Control: control, Index: index)))
            .Take(2)
            .ToArray();
        if (matches.Length == 0)
            return new(WordTextIssue.MissingControl) { Field = repeat.PrototypeTag };
        if (matches is not [var match] ||
            !IsPrototypeMarker(match.Control) ||
            IsNestedRepeat(match.Control, detail?.PrototypeTag) ||
            match.Control.Ancestors().Any(ancestor => ancestor.Name == W + "sdt" || ancestor.Name == AlternateContent) ||
            ReadPrototypeRow(match.Control) is not { } row)
            return new(WordTextIssue.UnsupportedPrototype) { Field = repeat.PrototypeTag };

        XElement? detailTable = null;
        if (detail is not null)
        {
            // The detail control wraps one row of a table that sits directly in a cell of the
            // prototype row.
            var detailControls = TaggedControls(row, detail.PrototypeTag).Take(2).ToArray();
            if (detailControls.Length == 0)
                return new(WordTextIssue.MissingControl) { Field = detail.PrototypeTag };
            if (detailControls is not [var inner] || !IsPrototypeMarker(inner) ||
                inner.Parent!.Parent?.Name != W + "tc" || inner.Parent.Parent.Parent != row ||
                ReadPrototypeRow(inner) is not { } detailRow)
                return new(WordTextIssue.UnsupportedPrototype) { Field = detail.PrototypeTag };
            if (ValidatePrototypeRow(detailRow, null, detail.Bindings, detail.OptionalBlock, detail.Picture)
                is { } detailError)
                return detailError;
            detailTable = inner.Parent;
            detailMarker = inner;
        }

        if (ValidatePrototypeRow(row, detailTable, repeat.Bindings, repeat.OptionalBlock, repeat.Picture)
            is { } rowError)
        {
            detailMarker = null;
            return rowError;
        }
        prototype = match.Control;
        storyIndex = match.Index;
        return null;
    }

    /// <summary>
    /// A marker sits directly in a table and holds only control properties and content.
    /// </summary>
    static bool IsPrototypeMarker(XElement control) =>
        control.Parent?.Name == W + "tbl" &&
        control.Elements(W + "sdtPr").Count() == 1 &&
        control.Elements().All(element => element.Name == W + "sdtPr" ||
            element.Name == W + "sdtEndPr" || element.Name == W + "sdtContent");

    /// <summary>
    /// Recognises PNG and JPEG by their signatures; any other bytes give null.
    /// </summary>
    static PictureFormat? DetectPictureFormat(byte[] bytes)
    {
        ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        ReadOnlySpan<byte> jpeg = [0xFF, 0xD8, 0xFF];
        if (bytes.AsSpan().StartsWith(png))
            return new PictureFormat("png", "image/png");
        if (bytes.AsSpan().StartsWith(jpeg))
            return new PictureFormat("jpeg", "image/jpeg");
        return null;
    }
}
