/*
 * Holds the fixed wording for the digital-signing and signature-list windows as constants, plus a
 * few methods that build sentences from run-time values. The methods put a file name between curly
 * quotes, pick a picture tip from two flags, or compose an integrity report from a signature's
 * check results. Nothing here holds state, so members can be read in any order.
 */
using System.Linq;

namespace Allelin;

/// <summary>
/// The fixed wording of the digital-signature windows: the forms and the results of
/// signing a document.
/// </summary>
internal static class DigitalSignText
{
	public const string SignTitle = "Sign Digitally";
	public const string ListTitle = "Signatures";

	/// <summary>
	/// Warns that signing also saves unsaved edits, since the signature covers the saved bytes.
	/// </summary>
	public const string SignNote =
		"Signs the file with a certificate from your certificate store and saves it. "
		+ "Changes you haven't saved are saved with the signature; anyone can then "
		+ "check that nothing was changed after it.";

	public const string NoCertificates = "No signing certificate in your certificate store";
	public const string ChoosePfx = "Certificate File…";
	public const string ChoosePfxTitle = "Choose a Certificate File";
	public const string PfxFilterName = "Certificates with private key (PKCS #12)";
	public const string PfxPasswordTitle = "Certificate File Password";

	/// <summary>
	/// Plain concatenation, so a null file leaves the quotes empty, unlike CantSignTitle and
	/// FailedTitle, which substitute a phrase.
	/// </summary>
	public static string PfxPasswordBody(string file)
		=> "Enter the password of “" + file + "”. " + "JalneTro" + " keeps the certificate only until it quits.";

	public static string PfxUnreadable(string file)
		=> "“" + file + "” could not be opened: the password is wrong or it isn't "
			+ "a PKCS #12 (.pfx / .p12) file.";

	public static string PfxNoKey(string file)
		=> "“" + file + "” has no private key, so it can't sign.";

	public static string PfxCantSign(string file)
		=> "The certificate in “" + file
			+ "” can't sign documents now (it has expired, isn't valid yet, or isn't for signing).";

	public const string PlaceOverPicture = "Over the selected signature picture";
	public const string PlaceBox = "Box at the bottom right of this sheet";
	public const string PlaceInvisible = "Invisible (no mark on the sheet)";
	public const string NoPicture = "None";
	/// <summary>
	/// Only the box placement shows pictures, so box decides first: box=false gives
	/// PictureTipNotBox whatever havePictures is; box=true with havePictures=false gives
	/// PictureTipNone.
	/// </summary>
	public static string PictureTip(bool box, bool havePictures)
		=> box && havePictures ? PictureTipOn : (box ? PictureTipNone : PictureTipNotBox);

	public const string PictureTipOn = "A saved signature picture to show in the box";
	public const string PictureTipNotBox = "Pictures show in the box on the sheet: choose the box appearance";
	public const string PictureTipNone = "No signature pictures are saved: add one in the Tool Chest first";
	public const string ReasonHint = "e.g. I approve this document";
	public const string LocationHint = "e.g. Seattle, WA";
	public const string ContactHint = "e.g. phone or email";
	public const string LockBox = "Lock the document after signing";
	/// <summary>
	/// The two lock tips describe different effects: this one locks only the signature's field,
	/// while LockTipFirst describes certifying the whole document against any change.
	/// </summary>
	public const string LockTipSigned = "Locks this signature's field: changing it afterwards invalidates the signature.";
	public const string LockTipFirst = "Certifies the document with no changes allowed after signing: any later change shows as invalidating it.";
	public const string SignTip = "Sign and save the file";
	/// <summary>
	/// The Linux variant also points to the certificate-file choice (ChoosePfx) as a way to get a
	/// signing certificate.
	/// </summary>
	public const string NoCertificateTip = "Import a signing certificate (an identity with its private key) into your certificate store first";
	public const string NoCertificateTipLinux = "Import a signing certificate (an identity with its private key) into your certificate store first, or choose its file";
	public const string SignButton = "Sign";
	public const string CancelButton = "Cancel";
	public const string OkButton = "OK";

	/// Appended after a signing error: the file wasn't written.
	public const string FailedTail = "\n\nThe file on disk has not been changed.";

	/// <summary>
	/// A null file falls back to "this document" here and to "the document" in FailedTitle.
	/// </summary>
	public static string CantSignTitle(string file)
		=> "Can't sign “" + (file ?? "this document") + "”";

	public static string FailedTitle(string file)
		=> "Couldn't sign “" + (file ?? "the document") + "”";

	/// <summary>
	/// Separates real signatures from signature pictures, which are only markups and never appear
	/// in the list.
	/// </summary>
	public const string NoSignatures =
		"This document has no digital signatures. Pictures of signatures placed from "
		+ "the Tool Chest are markups, not digital signatures.";

	public const string Certified =
		"The document is certified with no changes allowed after its first signature.";

	public const string NoCertificate = "No certificate was chosen for this signature.";
	public const string NothingToSign = "The page sent nothing to sign.";
	public const string EmptySignature = "The signature came back empty.";
	public const string KeyRefused = "The private key could not sign";
	public const string NoPrivateKey = "The certificate's private key isn't available.";
	public const string NotReady = "The document isn't ready.";
	public const string NotMade = "The signature could not be made.";

	/// <summary>
	/// These three messages grade byte-range failures from coarse to fine: the range overruns the
	/// file, it skips more than the contents, or it skips something other than exactly the
	/// contents.
	/// </summary>
	public const string RangeDoesntFit = "The signature's byte range doesn't fit this file.";
	public const string RangeLeavesOutMore = "The signature's byte range leaves out more than its own contents.";
	public const string RangeNotContents = "The signature's byte range doesn't leave out exactly its own contents.";
	public const string NotCms = "The signature is not a CMS signature JalneTro can read.";
	public const string NoSigner = "The signature has no signer.";
	public const string BlankSignature = "The signature is empty.";
	/// <summary>
	/// Lowercase with no final period, so it reads as a clause when Message wraps it in parentheses
	/// and adds the period.
	/// </summary>
	public const string NotTrustedReason = "the chain doesn't reach a trusted root";

	/// What the page says about a signature's integrity.
	public static string Message(bool signatureValid, bool trusted, string why, int later)
	{
		// The opening sentence depends only on signatureValid; when it is false, trusted, why and
		// later are ignored.
		string text = signatureValid
			? "The signed bytes are unchanged and the signature matches them."
			: "The document's signed bytes have changed, or the signature doesn't match them.";
		// A null why drops the parentheses, so valid, untrusted and why="x" appends "… not trusted
		// on this computer (x).".
		if (signatureValid && !trusted)
			text += " The signer's certificate is not trusted on this computer"
				+ (why != null ? " (" + why + ")" : "") + ".";
		// A later value of zero or less adds nothing; later=1 gives "(1 later update)." and
		// later=3 gives "(3 later updates).".
		if (signatureValid && later > 0)
			text += $" The file was changed after this signature ({later} later update"
				+ (later == 1 ? "" : "s") + ").";
		return text;
	}

	/// The certificate-file choice reads .pfx as well as .p12, in both cases.
	public static readonly string[] PfxPatterns = ["*.pfx", "*.p12", "*.PFX", "*.P12"];
}
