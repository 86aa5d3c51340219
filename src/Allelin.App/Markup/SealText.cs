/*
 * Holds the user-facing text for the seal preset editor and the Seal Set command: dialog titles,
 * labels, hints, tooltips, button captions, result messages and output file names. Most members
 * are constants. The methods insert a file, preset, certificate, signer or count into a fixed
 * sentence, and several of them count through Plural so that the noun matches the number. The
 * strings that begin with two newlines suit being added after another message as a new paragraph.
 * Nothing here keeps state, so every member can be read in any order.
 */
using System.Collections.Generic;
using System.IO;

namespace Allelin;

/// <summary>
/// A static class with no instances and no fields that change; each member gives the same text each
/// time for the same arguments.
/// </summary>
internal static class SealText
{
    public const string SetDialogTitle = "Seal Set";
    public const string PresetsDialogTitle = "Seal Presets";

    public const string SetNote =
        "Puts the preset's seal, signature and statement on the chosen sheets, then signs each file once and adds a verification page. The open document is one undo step; a set's files are written as they go.";
    public const string PresetsNote =
        "A preset is the seal and signature pictures, the licensee, the statement and where the block goes on each sheet, with the certificate to sign with. Document ▸ Seal Set… applies one.";

    public const string LegalNote =
        "The templates are generic wording to start from, not any board's rule: check your jurisdiction's requirements and edit the statement.";
    public const string UntitledPreset = "Untitled seal";
    public const string DefaultReason = "I am the architect of record for this document";
    public const string None = "None";
    public const string Custom = "Custom";
    public const string SealButton = "Seal";
    public const string DoneButton = "Done";
    public const string CancelButton = "Cancel";
    public const string NewButton = "New";
    public const string RemoveButton = "Remove";
    public const string ChooseFileButton = "Choose File…";
    public const string EditPresetsButton = "Edit Presets…";
    public const string ChooseFileTip = "A PNG, JPEG or PDF of the seal, added to the Tool Chest as a picture stamp";
    public const string ChooseFileTitle = "Choose the seal as a PNG, JPEG or PDF picture. It joins the Tool Chest as a picture stamp.";
    /// <summary>
    /// The text before the bar is the label the file dialog shows, and the text after it holds the
    /// semicolon-separated patterns it filters on, which are the same four extensions as
    /// ChooseFileTip.
    /// </summary>
    public const string PictureFilter = "Pictures and PDFs (*.png;*.jpg;*.jpeg;*.pdf)|*.png;*.jpg;*.jpeg;*.pdf";
    public const string PictureUnreadable = "That picture couldn't be opened.";
    /// <summary>
    /// The argument goes between curly quotes exactly as given, with no path trimming, unlike
    /// ImportedName.
    /// </summary>
    public static string PdfUnreadable(string file) => $"“{file}” couldn't be drawn as a picture.";
    /// <summary>
    /// Path.GetFileNameWithoutExtension drops the folder and only the last extension, so
    /// "C:\seals\wa.seal.png" gives "Seal · wa.seal".
    /// </summary>
    public static string ImportedName(string file) => $"Seal · {Path.GetFileNameWithoutExtension(file)}";
    public const string PresetLabel = "Preset:";
    public const string NameLabel = "Name:";
    public const string SealPictureLabel = "Seal picture:";
    public const string SignatureLabel = "Signature:";
    public const string LicenseeLabel = "Licensee:";
    public const string LicenseLabel = "License No.:";
    public const string JurisdictionLabel = "Jurisdiction:";
    public const string FirmLabel = "Firm:";
    public const string NameHint = "e.g. Washington · Firm seal";
    public const string LicenseeHint = "Full name as licensed";
    public const string LicenseHint = "e.g. 12345";
    public const string JurisdictionHint = "e.g. Washington";

    public const string TemplateLabel = "Template:";
    public const string StatementLabel = "Statement:";
    public const string CornerLabel = "Corner:";
    public const string OffsetLabel = "Offset:";
    public const string SizeLabel = "Size:";
    public const string DxUnit = "in from the side";
    public const string DyUnit = "in from the edge";
    public const string WidthUnit = "in seal width";
    public const string FontUnit = "pt statement";
    /// <summary>
    /// StatementHelp is a plain constant, not an interpolated string, so the braces and placeholder
    /// names show literally.
    /// </summary>
    public const string StatementHelp = "Placeholders: {name}, {license}, {state}, {firm}, {date}, {sheet}, {file}";
    /// <summary>
    /// Puts a fixed sample sheet number before the text, so Preview("Sealed") gives "On sheet
    /// A-101: Sealed".
    /// </summary>
    public static string Preview(string text) => $"On sheet A-101: {text}";
    public const string NoStatementPreview = "No statement: only the pictures go on the sheets.";

    public const string CertificateLabel = "Certificate:";
    public const string ReasonLabel = "Reason:";
    public const string LocationLabel = "Location:";
    public const string ContactLabel = "Contact:";
    public const string AppearanceLabel = "Appearance:";
    public const string SignBox = "Sign each file digitally";
    public const string LockBox = "Lock the document after signing";
    public const string SignTip = "Seal Set… signs each file once with this certificate after the seals go on";
    public const string LockTip = "Certifies an unsigned file with no changes allowed after signing; on a file already signed it locks this signature's field.";
    public static string SignAs(string certificate) => $"Sign each file digitally as {certificate}";
    public static string SignMissing(string certificate) => $"Sign each file digitally (the certificate “{certificate}” is not in your certificate store)";

    public const string ApplyToLabel = "Apply to:";
    public const string SheetsLabel = "Sheets:";
    public const string WriteLabel = "Write:";
    public const string SealPictureHelp = "A picture stamp or signature from the Tool Chest";
    public const string SignatureHelp = "A signature from Tools ▸ Signatures, placed beside the seal";
    public const string SkipCoversBox = "Skip cover and general sheets (G, T, CS, 00)";
    public const string SkipCoversTip = "Leaves out sheets whose number starts with G, T, CS or 00, or whose title says cover or title sheet";
    /// <summary>
    /// A null file shows as "untitled", so ThisDocument(null) gives "This document (untitled)".
    /// </summary>
    public static string ThisDocument(string? file) => $"This document ({file ?? "untitled"})";
    /// <summary>
    /// The count goes through Plural, so TheSet(1) gives "The folder set (1 file)" and TheSet(3)
    /// gives "The folder set (3 files)".
    /// </summary>
    public static string TheSet(int files) => $"The folder set ({Plural(files, "file")})";
    public const string InPlaceSet = "In place (the set's own files)";
    public const string CopiesSet = "Copies in a folder…";
    public const string InPlaceDoc = "In place (this document)";
    public const string CopyDoc = "A copy…";
    public const string SignNotInPreset = "Sign each file digitally (the preset doesn't sign: see Edit Presets…)";
    public const string VerificationBox = "Add a verification page";
    /// <summary>
    /// This tip spells out the same file name that VerificationFileName holds, so a change to one
    /// needs the same change to the other.
    /// </summary>
    public const string VerificationTipFile = "Writes “Seal Verification.pdf” beside the files, listing the sealed sheets, the licensee and the signature";
    public const string VerificationTipDoc = "Appends a page listing the sealed sheets, the licensee and the signature as the document's last sheet, before signing";
    public const string CertificateNotFound = "That certificate is not in your certificate store. Choose another in Seal Presets…, or seal without signing.";

    public const string NothingSealed = "\n\nNothing was sealed.";
    public const string NoPresetsTitle = "No seal presets yet";
    public const string NoPresetsBody = "A preset holds the seal and signature pictures, the licensee, the statement and the certificate. Make one first.";
    public const string NoSheetsTitle = "No sheets to seal";
    public const string SealedNotSignedTail = "\n\nThe seals are on the sheets and not yet saved; the file on disk has not been changed.";
    public const string VerificationFailedTitle = "Sealed, but couldn't add the verification page";
    public const string VerificationFailedTail = "\n\nThe seals are on the sheets; nothing was signed.";

    public const string CopyPrompt = "Where to write the sealed copy. The open document is not changed.";

    /// The file the verification page goes in.
    public const string VerificationFileName = "Seal Verification.pdf";
    public const string FolderPrompt = "Choose an empty folder for the sealed copies. The set's own files are not changed.";
    public const string FolderInsideTitle = "Choose another folder";
    public const string FolderInsideBody = "The sealed copies can't go into the set's own folder: they would replace the files you are working on. Choose In place to do that on purpose.";
    public const string SetProgressTitle = "Sealing the set";
    public const string SetProgressVerb = "Sealing";
    public const string SetDoneTitle = "Seal Set done";
    public const string SetCancelledTitle = "Seal Set cancelled";
    public static string CantSealTitle(string preset) => $"Can't seal with “{preset}”";
    public static string CantSignTitle(string certificate) => $"Can't sign with “{certificate}”";
    public static string CantSignDocTitle(string file) => $"Can't sign “{file}”";
    public static string CouldntSealTitle(string file) => $"Couldn't seal “{file}”";

    /// What a preset with nothing to place on a sheet writes.
    public static string NothingToPlace(string name) => $"The preset “{name}” has no seal picture, signature or statement: there is nothing to put on the sheets.";
    public static string SealMissing(string name) => $"The seal picture “{name}” is no longer in the Tool Chest. Choose another in Seal Presets….";
    public static string SignatureMissing(string name) => $"The signature picture “{name}” is no longer in the Tool Chest. Choose another in Seal Presets….";
    public static string NoSheetsBody(string file) => $"No sheet of “{file}” matches the choice. Nothing was changed.";
    /// <summary>
    /// SealedTitle(3, "A.pdf") gives "Sealed 3 sheets of “A.pdf”"; a count of 1 gives "1 sheet".
    /// </summary>
    public static string SealedTitle(int sheets, string file) => $"Sealed {Plural(sheets, "sheet")} of “{file}”";
    /// <summary>
    /// The sheet names are joined with ", " in the order the sequence yields them, and an empty
    /// sequence leaves nothing between "on" and the full stop.
    /// </summary>
    public static string SealedBody(IEnumerable<string> sheets) => $"The seal, signature and statement are on {string.Join(", ", sheets)}. Save to keep them (Edit ▸ Undo takes them all off).";
    public static string SealedSignedTitle(string file) => $"Sealed and signed “{file}”";
    /// <summary>
    /// The count and the list come in separately, so the number shown is not taken from the list.
    /// SealedSignedBody(2, ["A-101", "A-102"], "X", true) gives "2 sheets sealed (A-101, A-102) and
    /// the file signed as X, with the verification page as its last sheet."
    /// </summary>
    public static string SealedSignedBody(int sheets, IEnumerable<string> list, string signer, bool verification) => $"{Plural(sheets, "sheet")} sealed ({string.Join(", ", list)}) and the file signed as {signer}{(verification ? ", with the verification page as its last sheet" : "")}.";

    // A signing that failed after a successful seal.
    public static string SealedNotSignedTitle(string file) => $"Sealed, but couldn't sign “{file}”";
    /// <summary>
    /// Returns a bare file name with no folder, so CopyName(@"C:\jobs\plans.pdf") gives "plans
    /// sealed.pdf".
    /// </summary>
    public static string CopyName(string file) => $"{Path.GetFileNameWithoutExtension(file)} sealed.pdf";
    /// <summary>
    /// Drops only the copy's last extension, so "plans sealed.pdf" gives "plans
    /// sealed.verification.pdf".
    /// </summary>
    public static string VerificationCopyName(string copy) => $"{Path.GetFileNameWithoutExtension(copy)}.verification.pdf";
    public static string SetCancelledBody(int files) => $"{Plural(files, "file")} were sealed before the stop; the rest are as they were.";
    /// <summary>
    /// A null signer leaves out the signed clause and ignores signed. SetDone(5, 2, "X", 2,
    /// "place") gives "5 sheets in 2 files sealed, 2 signed as X in place.", and with a null signer
    /// it gives "5 sheets in 2 files sealed in place.".
    /// </summary>
    public static string SetDone(int sheets, int files, string? signer, int signed, string where) =>
        $"{Plural(sheets, "sheet")} in {Plural(files, "file")} sealed{(signer != null ? $", {signed} signed as {signer}" : "")} in {where}.";
    /// <summary>
    /// The error text goes in as given and is followed by a full stop, so an error that already
    /// ends in one will show two.
    /// </summary>
    public static string VerificationFailed(string error) => $"\n\nThe verification page could not be written: {error}.";
    /// <summary>
    /// Builds on VerificationFileName, so VerificationWritten(true) gives two newlines and then
    /// "Seal Verification.pdf lists them and is signed.", and false drops " and is signed".
    /// </summary>
    public static string VerificationWritten(bool signed) => $"\n\n{VerificationFileName} lists them{(signed ? " and is signed" : "")}.";

    /// <summary>
    /// A get-only property rather than a constant; it still returns the same text on every read.
    /// </summary>
    public static string SetFailedTitle => "Sealing the set failed";

    /// <summary>
    /// Only n == 1 takes the singular; 0, negatives and every other count add a bare "s". So
    /// Plural(0, "sheet") gives "0 sheets", and a word with an irregular plural would need its own
    /// form.
    /// </summary>
    public static string Plural(int n, string word) => $"{n} {word}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// Lists each extension in both lower and upper case. They are the same four extensions that
    /// PictureFilter offers.
    /// </summary>
    public static readonly string[] PicturePatterns = ["*.png", "*.jpg", "*.jpeg", "*.pdf", "*.PNG", "*.JPG", "*.JPEG", "*.PDF"];
}
