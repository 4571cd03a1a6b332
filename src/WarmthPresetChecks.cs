/*
 * Self-check of the warmth settings in presets: enable, drive, tone, mix and compensation survive a
 * save and load, a preset written before warmth existed loads with warmth off and the constructor's
 * drive, tone, mix and compensation, and out-of-range warmth values are refused. Test throws on the
 * first failure and prints a PASS line.
 */
using System;
using System.IO;
using System.Xml;

static class WarmthPresetChecks
{
    internal static void Test()
    {
        EqSettings warm = new EqSettings { WarmthEnabled = true, WarmthCompensate = false, WarmthDrive = 12, WarmthTone = -30, WarmthMix = 65 };
        string path = Path.GetTempFileName();
        try
        {
            warm.Save(path);
            EqSettings loaded = EqSettings.Load(path);
            if (!loaded.WarmthEnabled || loaded.WarmthCompensate || loaded.WarmthDrive != 12 || loaded.WarmthTone != -30 || loaded.WarmthMix != 65)
                throw new Exception("Warmth preset roundtrip failed.");
            // Without its warmth elements the file reads as an older preset.
            XmlDocument document = new XmlDocument();
            document.Load(path);
            foreach (string name in new[] { "WarmthEnabled", "WarmthCompensate", "WarmthDrive", "WarmthTone", "WarmthMix" })
            {
                XmlNode node = document.SelectSingleNode("/EqSettings/" + name);
                node.ParentNode.RemoveChild(node);
            }
            document.Save(path);
            loaded = EqSettings.Load(path);
            EqSettings fresh = new EqSettings();
            if (loaded.WarmthEnabled || loaded.WarmthCompensate != fresh.WarmthCompensate || loaded.WarmthDrive != fresh.WarmthDrive
                || loaded.WarmthTone != fresh.WarmthTone || loaded.WarmthMix != fresh.WarmthMix)
                throw new Exception("Preset without warmth did not load the warmth defaults.");
        }
        finally { File.Delete(path); }
        EqSettings[] invalid = {
            new EqSettings { WarmthDrive = 18.5 }, new EqSettings { WarmthDrive = double.NaN },
            new EqSettings { WarmthTone = 101 }, new EqSettings { WarmthMix = -1 }
        };
        foreach (EqSettings settings in invalid)
        {
            bool rejected = false;
            try { settings.Validate(); } catch (InvalidDataException) { rejected = true; }
            if (!rejected) throw new Exception("Out-of-range warmth value accepted.");
        }
        Console.WriteLine("PASS: warmth preset roundtrip, defaults for presets without warmth and out-of-range warmth rejection.");
    }
}
