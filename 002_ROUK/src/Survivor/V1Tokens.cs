/*
 * Registers the English text for each of V1's language tokens through R2API's LanguageAPI: name,
 * subtitle, description, outro and fail lines, skin names, the skills and the four blood passives,
 * then every weapon's names and descriptions read from the weapon catalog. A token only gets this
 * text once Init has added it, so Init has to run before any screen looks these tokens up.
 */
namespace ROUK.Survivor {
    using ROUK.Weapons;
    using ROUK.UkAssets;
    using R2API;
    using RoR2;
    using RoR2.Skills;
    using RoR2.UI;

    internal static class V1Tokens {
        public static void Init() {
            LanguageAPI.Add("ROUK_V1_NAME", "V1");
            LanguageAPI.Add("ROUK_V1_SUBTITLE", "Supreme Machine");
            // The pieces are joined with no separator, so "His " has to keep its trailing space,
            // while "wrath." runs straight into the color tag and the "\n\n" breaks that follow
            // it.
            LanguageAPI.Add(
                "ROUK_V1_DESCRIPTION",
                "V1 is a combat machine built for speed, running on his lust for violence. His " +
                "greed to kill has no bounds and his enemies will feel his wrath." +
                "<color=#CCD3E0>\n\n< ! > Expansive arsenal with up to five weapons to choose from that have variants and alternatives." +
                "\n\n< ! > Extremely mobile, able to dash, ground slam, and slide. Be quick: he's bigger, so he is easier to hit." +
                "\n\n< ! > Keep your combat fresh and stylish. Create combos and mix up your weapons in combat to build up the ranks in the style meter. Style ranks put V1 in a flow state, making his attacks pack a punch and take less damage.</color>\n"
            );
            LanguageAPI.Add("ROUK_V1_OUTRO", "..and so it left, with its thirst for blood unquenched.");
            LanguageAPI.Add("ROUK_V1_FAIL", "..and so it vanished, its fuel spilled.");
            LanguageAPI.Add("ROUK_V1_SKIN_DEFAULT", "Default");
            LanguageAPI.Add("ROUK_V1_SKIN_V2", "V2");
            LanguageAPI.Add("ROUK_V1_PRIMARY_NAME", "Fire");
            LanguageAPI.Add("ROUK_V1_PRIMARY_DESC", "Fire the weapon you are holding. Switch weapons with <style=cIsUtility>1-5</style>; press again to cycle variants.");
            LanguageAPI.Add("ROUK_V1_DASH_NAME", "Dash");
            LanguageAPI.Add("ROUK_V1_DASH_DESC", "Dash a short distance in the direction you are moving. <style=cIsUtility>Invincible while dashing</style>. Each charge is one stamina bar.");
            LanguageAPI.Add("ROUK_V1_FIST_NAME", "Spiked Whiplash");
            LanguageAPI.Add("ROUK_V1_FIST_DESC", "Hook to pull. Light enemies are pulled to you; you are pulled to heavy enemies. You can hook to the terrain but it is slower to reload.");
            LanguageAPI.Add("ROUK_V1_PASSIVE_NAME", "ULTRAKILL");
            LanguageAPI.Add("ROUK_V1_PASSIVE_DESC", "V1 moves like it does in ULTRAKILL: <style=cIsUtility>slide</style>, <style=cIsUtility>wall jump</style> 3 times and <style=cIsDamage>ground slam</style>. V1 takes no fall damage.");
            // These four tokens name the passives that share the V1Passive slot in
            // V1BloodPassives; only the one on that slot is in effect.
            LanguageAPI.Add("ROUK_V1_BLOOD_DAMAGE_NAME", "Blood Damage");
            LanguageAPI.Add("ROUK_V1_BLOOD_DAMAGE_DESC", "Deal additional <color=#FF3B3B>damage</color> to enemies. <color=#FF3B3B>Damage</color> potential scales with rank.");
            LanguageAPI.Add("ROUK_V1_BLOOD_HEALING_NAME", "Blood Healing");
            // In V1BloodHealing this works through splatters at the hit position that V1 has to
            // reach within SplatterSeconds, so "close by" means within the splatter's radius.
            LanguageAPI.Add("ROUK_V1_BLOOD_HEALING_DESC", "<color=#5CE65C>Heal</color> when you deal damage to enemies that are close by. <color=#5CE65C>Healing</color> effectiveness scales with rank.");
            LanguageAPI.Add("ROUK_V1_BLOOD_MONEY_NAME", "Blood Money");
            // With a multiplier of 1.5, the most MaxMoneyBonus allows, a payout of 100 becomes
            // FloorToInt(150 + 0.5), which is 150.
            LanguageAPI.Add("ROUK_V1_BLOOD_MONEY_DESC", "Gain additional <color=#FFD700>money</color>. Your <color=#FF8C00>greed</color> scales with the ranks.");
            LanguageAPI.Add("ROUK_V1_BLOOD_OMEN_NAME", "Blood Omen");
            // Below a full rank, V1BloodPassives raises the proc coefficient of V1's own first
            // hits instead, and only a full rank adds TopRankLuck to the master's luck.
            LanguageAPI.Add("ROUK_V1_BLOOD_OMEN_DESC", "Gain additional <color=#4DA6FF>luck</color>. Your <color=#4DA6FF>luck</color> scales with the ranks.");
            LanguageAPI.Add("ROUK_V1_SECONDARY_NAME", "Alternate Fire");
            LanguageAPI.Add("ROUK_V1_SECONDARY_DESC", "Use the alternate fire of the weapon you are holding.");
            LanguageAPI.Add("ROUK_V1_WHIPLASH_NAME", "Whiplash");
            LanguageAPI.Add("ROUK_V1_WHIPLASH_DESC", "Hold to throw the hook, release to pull. <style=cIsUtility>Light enemies are pulled to you</style>; you are <style=cIsUtility>pulled to heavy enemies</style>. Jump to let go.");
            // each weapon's visible name + description comes straight off the catalogue
            foreach (WeaponDef w in WeaponCatalog.all) {
                // The token names and texts all come from each WeaponDef, so a weapon in
                // WeaponCatalog.all gets its four entries here with no change to this method.
                LanguageAPI.Add(w.nameToken, w.name);
                LanguageAPI.Add(w.descToken, w.description);
                LanguageAPI.Add(w.altNameToken, w.altName);
                LanguageAPI.Add(w.altDescToken, w.altDescription);
            }
        }
    }
}
