/*
 * Holds a fixed, ordered list of profile detail entries. Each entry pairs a ProfileItemKey with
 * its enum name and a localized label read from resources. The constructor fixes the order and
 * places Separator entries between groups. Lookups go from a key to its name or label, and from a
 * name, ignoring case, back to a key.
 */
using MelsaRa.AppBuster.WinApp.Properties;
using System;
using System.Resources;
using System.Collections.Generic;

namespace MelsaRa.AppBuster.WinApp.Logic
{
    public class ProfileItems : List<ProfileItem>
    {
        public static bool IsSeparator(ProfileItemKey element) => element == ProfileItemKey.Separator;
        /// <summary>
        /// The string form is the "-" held in Separator, not the enum name "Separator".
        /// </summary>
        public static bool IsSeparator(string element) => element == Separator;

        public ProfileItemKey GetKeyByName(string name)
        {
            // Maps "-" to the Separator entry's enum name so it resolves like any other name. The
            // comparison ignores case, so "versiontext" finds VersionText.
            if (IsSeparator(name))
                name = GetName(ProfileItemKey.Separator);

            var result = Find(x => string.Compare(x.Name, name, true) == 0);
            return result.Key;
        }

        public string? GetName(ProfileItemKey key)
        {
            // Returns the first match. For Separator that is the first of several entries with the
            // same name and label.
            var result = Find(x => x.Key == key);
            return result?.Name;
        }

        public string? GetLabel(ProfileItemKey key)
        {
            var result = Find(x => x.Key == key);
            return result?.Label;
        }

        public ProfileItems(ResourceManager resourceManager)
        {

            // Seven Separator entries split the list into groups. The final group, the six
            // Orphaned entries, ends without one.
            Add(new ProfileItem(resourceManager, ProfileItemKey.DisplayName));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.RecommendationReasonText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.VersionText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.ComponentTypeText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.InstalledDateText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.PlatformText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Publisher));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.FileSizeAppText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.FileSizeDataText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.TotalSizeText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.InstalledLocation));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.PackageFamilyNameText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.PackageFullNameText));

            Add(new ProfileItem(resourceManager, ProfileItemKey.InstallerTypeText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.ProductCodeText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.UninstallCommandText));

            Add(new ProfileItem(resourceManager, ProfileItemKey.WebsiteText));
            Add(new ProfileItem(resourceManager, ProfileItemKey.Separator));

            Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedFriendlyName));
            Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedOriginalName));
            Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedVendorProductFamily));
            Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedLikelyPurpose));
            Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedConfidence));
            Add(new ProfileItem(resourceManager, ProfileItemKey.OrphanedDescription));
        }

        /// <summary>
        /// This is the text tested by IsSeparator(string). Changing it changes which name
        /// GetKeyByName treats as a separator.
        /// </summary>
        public static string Separator = "-";
    }

    public class ProfileItem
    {
        public ProfileItem(ResourceManager resourceManager, ProfileItemKey key)
        {
            Key = key;

            // A Separator key keeps Name and Label null. Otherwise a key such as VersionText gets the
            // name "VersionText" and the label from resource "Details_VersionText".
            if (Key != ProfileItemKey.Separator)
            {
                Name = Enum.GetName(typeof(ProfileItemKey), key);
                Label = resourceManager.GetString("Details_" + Name)!;
            }
        }

        public ProfileItemKey Key { get; set; }

        public string? Name { get; set; }

        public string? Label { get; set; }
    }
}
