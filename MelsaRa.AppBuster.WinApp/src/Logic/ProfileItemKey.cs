/*
 * Keys naming each entry an application's profile can show, running from name and recommendation
 * through sizes and package or installer identifiers to orphan details.
 */
namespace MelsaRa.AppBuster.WinApp.Logic
{
    public enum ProfileItemKey
    {
        /// <summary>
        /// Separator has value 0, so a default ProfileItemKey is Separator.
        /// </summary>
        Separator,
        DisplayName,
        RecommendationReasonText,
        VersionText,
        ComponentTypeText,
        PlatformText,
        Publisher,
        InstalledDateText,
        FileSizeAppText,
        FileSizeDataText,
        TotalSizeText,
        InstalledLocation,
        PackageFamilyNameText,
        PackageFullNameText,
        InstallerTypeText,
        ProductCodeText,
        UninstallCommandText,
        WebsiteText,
        OrphanedFriendlyName,
        OrphanedOriginalName,
        OrphanedVendorProductFamily,
        OrphanedLikelyPurpose,
        OrphanedConfidence,
        OrphanedDescription
    }
}
