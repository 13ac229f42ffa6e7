/*
 * Receives the weapons page's button messages and hands each one to the running plugin instance.
 * Each public method name equals a string that the script in PlayerMenuMarkup sends, so renaming a
 * method breaks its button. Every call does nothing while Plugin.Instance is null.
 */
using UnityEngine;

namespace DallaVel {
    public sealed class CalibrationMenuReceiver : MonoBehaviour {
        /// <summary>
        /// Weapon keys go to SelectWeapon as these capitalised strings, while the menu script uses
        /// lower-case ids only for highlighting.
        /// </summary>
        public void TordaTroSelectWand() { if (Plugin.Instance != null) Plugin.Instance.SelectWeapon("Wand"); }
        public void TordaTroSelectSword() { if (Plugin.Instance != null) Plugin.Instance.SelectWeapon("Sword"); }
        public void TordaTroSelectShield() { if (Plugin.Instance != null) Plugin.Instance.SelectWeapon("Shield"); }
        public void TordaTroSelectBow() { if (Plugin.Instance != null) Plugin.Instance.SelectWeapon("Bow"); }
        public void TordaTroSelectGun() { if (Plugin.Instance != null) Plugin.Instance.SelectWeapon("Gun"); }

        public void TordaTroStartCalibration() { if (Plugin.Instance != null) Plugin.Instance.StartCalibration(); }
        public void TordaTroSaveCalibration() { if (Plugin.Instance != null) Plugin.Instance.SaveCalibration(); }
        public void TordaTroCancelCalibration() { if (Plugin.Instance != null) Plugin.Instance.CancelCalibration(); }
        public void TordaTroResetCalibration() { if (Plugin.Instance != null) Plugin.Instance.ResetSelectedRotation(); }
        public void TordaTroResetAllCalibrations() { if (Plugin.Instance != null) Plugin.Instance.ResetAllCalibrations(); }
    }
}
