using System;

namespace Allelin
{
    /// <summary>
    /// Keeps Alt held while wheeling from opening the File menu when the Alt is released.
    /// </summary>
    /// <remarks>
    /// Remember when Alt came down over the sheet, and swallow the release when it comes with no
    /// other key between, soon after.
    /// </remarks>
    internal sealed class AltMenuGuard
    {
        /// <summary>The message that reports Alt held while wheeling.</summary>
        public const string Message = "wheelWithAlt";

        /// <summary>How long after Alt goes down a bare release is still Alt+wheel.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(10);

        private DateTime? _armedAt;

        /// <summary>True between Alt going down over the sheet and the release that would open the menu.</summary>
        public bool Armed => _armedAt != null;

        /// <summary>Alt has come down over the sheet: a release before <paramref name="now"/> plus <see cref="Lifetime"/> belongs to a gesture in progress, not the menu key.</summary>
        public void Arm(bool altDown, DateTime now)
        {
            if (altDown) _armedAt = now;
        }

        /// <summary>
        /// A key went up with Alt held: swallow it when that meant `Alt release, nothing between`.
        /// Every call consumes the arming, so a menu navigation typed next opens the menu as usual.
        /// </summary>
        public bool TakeMenuKey(long character, DateTime now)
        {
            DateTime? armed = _armedAt;
            _armedAt = null;
            return character == 0 && armed is { } at && now >= at && now - at <= Lifetime;
        }
    }
}
