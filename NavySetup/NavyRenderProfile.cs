using System;
using System.IO;

// EffectCraft's 4-frame parallel rendering (EFFECTCRAFT_GPU_INFLIGHT), with a journal of the value it replaced.
internal static class NavyRenderProfile
{
    private const string Variable = "EFFECTCRAFT_GPU_INFLIGHT";

    // The journal holds the earlier value; an empty journal means there was none.
    internal static void Enable(string journal, EnvironmentVariableTarget target)
    {
        // The journal is written only when none exists, so a second Enable keeps the value from
        // before the first one rather than recording "4".
        if (!File.Exists(journal))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(journal));
            File.WriteAllText(journal, Environment.GetEnvironmentVariable(Variable, target) ?? "");
        }
        Environment.SetEnvironmentVariable(Variable, "4", target);
    }

    internal static void Disable(string journal, EnvironmentVariableTarget target)
    {
        if (!File.Exists(journal)) return;
        string earlier = File.ReadAllText(journal);
        // An empty journal maps to null, which removes the variable instead of setting it to an
        // empty string.
        Environment.SetEnvironmentVariable(Variable, earlier.Length == 0 ? null : earlier, target);
        File.Delete(journal);
    }
}
