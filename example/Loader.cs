using System;
using System.Reflection;
using MelonLoader;

namespace Example
{
    /// <summary>
    /// Plays MelonLoader's part in starting a mod: it reads the MelonInfo of the mod's assembly,
    /// creates the type it names, registers it and initialises it.
    /// </summary>
    public static class Loader
    {
        public static MelonMod LoadMod(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            MelonMod.RegisteredMelons.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }
    }
}
