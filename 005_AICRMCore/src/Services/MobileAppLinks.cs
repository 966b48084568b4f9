/*
 * Holds the store-page links shown for installing the mobile app as compile-time constants with no
 * logic. Android links to a Play Store listing. iOS availability is a separate boolean, so a
 * consumer gates the iOS link on that flag and never on the URL text. Because the values are
 * const, they are baked into any assembly that reads them when it is built.
 */
namespace AI_CRM.Core.Services
{
    // The Settings screen links out to the *latest* connection
    // build rather than whatever APK this PC version last shipped — Play's own
    // update mechanism can advance the app independently of a PC upgrade, so
    // a hardcoded version-stamped app-assets path would silently go stale.
    //
    // AndroidUrl is the Play Store details page for the published mobile app
    // (package com.valvaren.enishi_mobile), not a direct APK download — Play,
    // not this PC build, is the canonical distribution channel now.
    // Update this URL if the package id, displayed name, or developer
    // account on Play Console ever changes.
    //
    // IOS is deliberately empty, not a placeholder that looks real —
    // there is no published iOS app yet (DeviceAppLinksPage hides the whole
    // iOS row while IsIosAvailable is false, rather than offering a dead,
    // empty link). When iOS launches: replace IosUrl with the App Store page
    // and flip IsIosAvailable to true, nothing else in the UI/ViewModel
    // needs to change.
    //
    // The JSON connection-document schema version is NOT here — that is a
    // fixed protocol contract, not a downloadable release.
    public static class MobileAppLinks
    {
        /// <summary>
        /// An absolute https store-listing URL whose only query parameter is the package
        /// identifier; changing the identifier means editing just that query value.
        /// </summary>
        public const string AndroidUrl = "https://play.google.com/store/apps/details?id=com.valvaren.enishi_mobile";

        // Empty, not a URL — see note above. Do not fill this in prematurely:
        // an empty string with IsIosAvailable == false is this codebase's
        // deliberate "no iOS link" representation, not an accidental blank.
        public const string IosUrl = "";

        // False until a real App Store page exists (see note above) — not
        // derived from IosUrl's being non-empty, so an accidental URL paste
        // alone cannot turn this on without a separately reviewed change.
        public const bool IsIosAvailable = false;
    }
}
