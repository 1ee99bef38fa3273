/*
 * Adds English names and descriptions for the iolite, jade and bloodstone staffs to Jotunn's
 * localization, keyed by the sof_ tokens.
 */
namespace StaffsOfFracturing.Localization;

internal static class EnglishLocalization
{
    internal static void Register()
    {
        var localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
        // AddTranslation takes the language name by ref, so it has to be held in a local variable
        // rather than passed as a literal.
        string english = "English";

        localization.AddTranslation(ref english, new System.Collections.Generic.Dictionary<string, string>
        {
            ["sof_staff_iolite"] = "Iolite Staff of Fracturing",
            ["sof_staff_iolite_desc"] = "A fractured galdr staff awakened by iolite. Its splinters shock foes, leap to nearby enemies, and weave brief arcs between one another.",
            ["sof_staff_jade"] = "Jade Staff of Fracturing",
            ["sof_staff_jade_desc"] = "A fractured galdr staff corrupted by jade. Its splinters burst into broad poison fields that can immobilize enemies caught within.",
            ["sof_staff_bloodstone"] = "Bloodstone Staff of Fracturing",
            ["sof_staff_bloodstone_desc"] = "A fractured galdr staff steeped in bloodstone. Its splinters erupt with blunt force and launch bright, piercing blood shards.",
        });
    }
}
