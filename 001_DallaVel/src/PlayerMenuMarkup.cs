/*
 * Rewrites the settings menu HTML to add a Weapons tab, its page and the script functions behind
 * the page's buttons, all as plain string edits. All edits work on a local copy, so when an
 * expected anchor is missing the method returns null and never a half-edited page.
 */
using System;

namespace DallaVel {
    internal static class PlayerMenuMarkup {
        internal static string Inject(string html) {
            // Normalises CRLF to LF so that routePageEnd, which is written with "\n", also matches
            // markup saved with Windows line endings.
            html = html.Replace("\r\n", "\n");

            const string graphicsTab = "<div class=\"settings-tab-control data-switchtab-graphics\" onmousedown=\"switchSettingsPage\">Graphics</div>";
            const string routeAnchor = "<div class='submenu submenu-nearbyplayers'>";
            const string scriptEnd = "</script>";
            // Both the new tab and the four existing tabs get this style, so five tabs at 94px
            // plus a 7px margin take 505px in total.
            const string standardTabStyle = " style=\"width: 94px; margin-right: 7px;\"";

            // Checks all three anchors before any edit, so missing markup leads to null instead of
            // a partly injected page.
            if (html.IndexOf(graphicsTab, StringComparison.Ordinal) < 0 ||
                html.IndexOf(routeAnchor, StringComparison.Ordinal) < 0 ||
                html.IndexOf(scriptEnd, StringComparison.Ordinal) < 0) {
                return null;
            }

            const string weaponTab = "<div class=\"settings-tab-control data-switchtab-weapons\"" + standardTabStyle + " onmousedown=\"switchSettingsPage\">Weapons</div>";
            // Places the Weapons tab directly after Graphics. This must run before the restyling
            // loop, because after that loop graphicsTab no longer appears verbatim.
            html = html.Replace(graphicsTab, graphicsTab + "\n" + weaponTab);

            // Weapons is left out because its tab already carries standardTabStyle, and matching
            // it here would add the style a second time.
            string[] tabNames = new string[] { "general", "locomotion", "audio", "graphics" };
            foreach (string tab in tabNames) {
                // Matches only up to the closing quote of the class, so the style is inserted
                // whatever attributes follow. For example, data-switchtab-audio" becomes
                // data-switchtab-audio" style="width: 94px; margin-right: 7px;".
                string opening = "<div class=\"settings-tab-control data-switchtab-" + tab + "\"";
                html = html.Replace(opening, "<div class=\"settings-tab-control data-switchtab-" + tab + "\"" + standardTabStyle);
            }

            // The page's 'weapons' suffix matches the tab's data-switchtab-weapons class. Each
            // onmousedown name must exist in scriptFunctions. The pf-choice ids are the ones
            // pfMarkSelected builds from lower-case weapon names, and tordatro-calibration-status
            // is the element pfStatus writes to.
            const string page = @"
<div class='settings-tab data-settingstab-weapons' id='tordatro-weapon-tab' style='color: #222222; padding: 6px;'>
<h3 style='margin: 0px; font-size: 21px;'>Weapon Calibration</h3>
<p style='margin: 3px 0px 7px 0px; font-size: 14px;'>Physical rotation only. Native grip positions are unchanged.</p>
<h4 style='margin: 4px 0px; font-size: 16px;'>Weapon</h4>
<ul class='menu-list' style='height: 52px; margin: 0px; padding: 0px;'>
<li class='compact option pf-weapon-choice' id='pf-choice-wand' onmousedown='pfSelectWand' style='display: inline-block; width: 104px; height: 33px; font-size: 18px; text-align: center; padding: 7px 0px 0px 0px; margin: 3px 9px 3px 0px; border: 2px solid #454545;'>Wand</li>
<li class='compact option pf-weapon-choice' id='pf-choice-sword' onmousedown='pfSelectSword' style='display: inline-block; width: 104px; height: 33px; font-size: 18px; text-align: center; padding: 7px 0px 0px 0px; margin: 3px 9px 3px 0px; border: 2px solid #454545;'>Sword</li>
<li class='compact option pf-weapon-choice' id='pf-choice-shield' onmousedown='pfSelectShield' style='display: inline-block; width: 104px; height: 33px; font-size: 18px; text-align: center; padding: 7px 0px 0px 0px; margin: 3px 9px 3px 0px; border: 2px solid #454545;'>Shield</li>
</ul>
<ul class='menu-list' style='height: 52px; margin: 0px; padding: 0px;'>
<li class='compact option pf-weapon-choice' id='pf-choice-bow' onmousedown='pfSelectBow' style='display: inline-block; width: 104px; height: 33px; font-size: 18px; text-align: center; padding: 7px 0px 0px 0px; margin: 3px 9px 3px 0px; border: 2px solid #454545;'>Bow</li>
<li class='compact option pf-weapon-choice' id='pf-choice-gun' onmousedown='pfSelectGun' style='display: inline-block; width: 104px; height: 33px; font-size: 18px; text-align: center; padding: 7px 0px 0px 0px; margin: 3px 9px 3px 0px; border: 2px solid #454545;'>Gun</li>
</ul>
<h4 style='margin: 7px 0px 4px 0px; font-size: 16px;'>Physical grip rotation</h4>
<ul class='menu-list' style='height: 160px; margin: 0px; padding: 0px;'>
<li class='compact option' onmousedown='pfStart' style='display: inline-block; width: 216px; height: 33px; font-size: 18px; padding: 7px 0px 0px 9px; margin: 3px 10px 3px 0px; border: 2px solid #454545;'>Start Calibration</li>
<li class='compact option' onmousedown='pfSave' style='display: inline-block; width: 216px; height: 33px; font-size: 18px; padding: 7px 0px 0px 9px; margin: 3px 0px 3px 0px; border: 2px solid #454545;'>Save Rotation</li>
<li class='compact option' onmousedown='pfCancel' style='display: inline-block; width: 216px; height: 33px; font-size: 18px; padding: 7px 0px 0px 9px; margin: 3px 10px 3px 0px; border: 2px solid #454545;'>Cancel</li>
<li class='compact option' onmousedown='pfResetSelected' style='display: inline-block; width: 216px; height: 33px; font-size: 18px; padding: 7px 0px 0px 9px; margin: 3px 0px 3px 0px; border: 2px solid #454545;'>Reset Selected</li>
<li class='compact option' onmousedown='pfResetAll' style='display: inline-block; width: 216px; height: 33px; font-size: 18px; padding: 7px 0px 0px 9px; margin: 3px 10px 3px 0px; border: 2px solid #454545;'>Reset All</li>
</ul>
<p id='tordatro-calibration-status' style='margin-top: 5px; font-size: 14px;'>Select a weapon, Start, rotate its controller, then Save with your other hand.</p>
</div>
";

            // Each handler sends a receiver method name and then updates the page at once, whether
            // or not the plugin acted. pfMarkSelected first resets every pf-weapon-choice to the
            // unselected colours and then highlights one, so only the latest choice looks
            // selected.
            const string scriptFunctions = @"
function pfStatus(s:string) {
    document.getElementById('tordatro-calibration-status').innerHtml = s;
}
function pfMarkSelected(weapon:string) {
    var options = document.getElementsByClassName('pf-weapon-choice');
    for(var i=0; i < options.length; i++) {
        options[i].style.backgroundColor = 'rgba(255,255,255,0.80)';
        options[i].style.color = '#494748';
    }
    var choice = document.getElementById('pf-choice-' + weapon);
    if(choice != null) {
        choice.style.backgroundColor = '#eda60c';
        choice.style.color = '#ffffff';
    }
}
function pfSelectWand(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroSelectWand');
    pfMarkSelected('wand');
    pfStatus('Wand selected. Press Start Calibration.');
}
function pfSelectSword(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroSelectSword');
    pfMarkSelected('sword');
    pfStatus('Sword selected. Press Start Calibration.');
}
function pfSelectShield(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroSelectShield');
    pfMarkSelected('shield');
    pfStatus('Shield selected. Press Start Calibration.');
}
function pfSelectBow(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroSelectBow');
    pfMarkSelected('bow');
    pfStatus('Bow selected. Press Start Calibration.');
}
function pfSelectGun(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroSelectGun');
    pfMarkSelected('gun');
    pfStatus('Gun selected. Press Start Calibration.');
}
function pfStart(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroStartCalibration');
    pfStatus('If your weapon is equipped, rotate its controller. Use the other hand to Save.');
}
function pfSave(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroSaveCalibration');
    pfStatus('Save requested. Re-equip the weapon to verify the angle.');
}
function pfCancel(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroCancelCalibration');
    pfStatus('Calibration cancelled.');
}
function pfResetSelected(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroResetCalibration');
    pfStatus('Reset requested for selected weapon.');
}
function pfResetAll(e:UIEvent) {
    InterfaceAPI.PCI().SendMessage('TordaTroResetAllCalibrations');
    pfStatus('Reset requested for every weapon.');
}
";

            // Requires the close of three nested divs, a blank line and the nearby-players submenu
            // in exactly this layout. The earlier check covered only routeAnchor, so this stricter
            // match can still fail and return null.
            const string routePageEnd = "        </div>\n    </div>\n</div>\n\n<div class='submenu submenu-nearbyplayers'>";
            int insertAt = html.IndexOf(routePageEnd, StringComparison.Ordinal);
            if (insertAt < 0) return null;
            // Steps past the first closing line: 8 spaces, "</div>" and "\n" make 15 characters.
            // The page then lands inside the two outer divs, just after the page that closed
            // there.
            insertAt += "        </div>\n".Length;
            html = html.Insert(insertAt, page);
            // Puts the functions before the first closing script tag, so the page's handler names
            // resolve once when the markup has at least one script block.
            html = html.Insert(html.IndexOf(scriptEnd, StringComparison.Ordinal), scriptFunctions + "\n");
            return html;
        }
    }
}
