/*
 * Keeps three UI toggles in Unity PlayerPrefs and mirrors them in static properties. Load restores
 * the defaults and then reads the stored values. The setters write to PlayerPrefs and flush first,
 * and change the property only after that succeeds, so a failed save leaves the in-memory value
 * unchanged.
 */
using System;
using UnityEngine;

namespace JallaFen
{
    internal static class UiPreferences
    {
        private const string DonorIconsKey = "lansaza.JallaFen.UseDonorIcons";
        private const string ShowLockedKey = "lansaza.JallaFen.ShowLockedLooks";
        private const string ShowEnemyGearKey = "lansaza.JallaFen.ShowEnemyGear";

        internal static bool UseDonorIcons { get; private set; }
        internal static bool LegacyShowLocked { get; private set; } = true;
        internal static bool ShowEnemyGear { get; private set; } = true;
        /// <summary>
        /// Tells a stored false apart from a choice that was never made. UseDonorIcons can be true
        /// only when this is true.
        /// </summary>
        internal static bool HasSavedDonorIcons { get; private set; }

        internal static void Load()
        {
            UseDonorIcons=HasSavedDonorIcons=false;
            // The defaults are set first, so they still apply if reading throws partway through.
            ShowEnemyGear=LegacyShowLocked=true;
            try
            {
                HasSavedDonorIcons=PlayerPrefs.HasKey(DonorIconsKey);
                UseDonorIcons=HasSavedDonorIcons&&PlayerPrefs.GetInt(DonorIconsKey,0)!=0;
                LegacyShowLocked=PlayerPrefs.GetInt(ShowLockedKey,1)!=0;
                ShowEnemyGear=PlayerPrefs.GetInt(ShowEnemyGearKey,1)!=0;
            }
            catch(Exception error){Plugin.WarnOnce("Load icon preference",error);}
        }

        internal static bool SetShowEnemyGear(bool show)
        {
            if(ShowEnemyGear==show)return true;
            if(!Save(ShowEnemyGearKey,show,ShowEnemyGear,"Save enemy-gear preference"))return false;
            ShowEnemyGear=show;
            return true;
        }

        /// <summary>
        /// On failure, the previous value is written back into PlayerPrefs as a best effort. A
        /// second failure is ignored so the warning is still logged.
        /// </summary>
        private static bool Save(string key,bool value,bool previous,string warning)
        {
            try
            {
                PlayerPrefs.SetInt(key,value?1:0);
                PlayerPrefs.Save();
                return true;
            }
            catch(Exception error)
            {
                try{PlayerPrefs.SetInt(key,previous?1:0);}catch(Exception){}
                Plugin.WarnOnce(warning,error);
                return false;
            }
        }

        internal static bool SetDonorIcons(bool enabled)
        {
            // A first call with false still saves, because without a saved key the choice has not
            // been recorded yet.
            if(HasSavedDonorIcons&&UseDonorIcons==enabled)return true;
            try
            {
                PlayerPrefs.SetInt(DonorIconsKey,enabled?1:0);
                PlayerPrefs.Save();
                UseDonorIcons=enabled; HasSavedDonorIcons=true;
                return true;
            }
            catch(Exception error)
            {
                try
                {
                    // Restores the earlier state exactly: the old value if one was saved,
                    // otherwise no key at all. Save cannot delete a key, which is why it is not
                    // used here.
                    if(HasSavedDonorIcons)PlayerPrefs.SetInt(DonorIconsKey,UseDonorIcons?1:0); else PlayerPrefs.DeleteKey(DonorIconsKey);
                }
                catch(Exception){}
                Plugin.WarnOnce("Save icon preference",error);
                return false;
            }
        }
    }
}
