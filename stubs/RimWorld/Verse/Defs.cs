/*
 * Stand-in for the game (Verse), which can't be had here: definitions and their database, the
 * log, the active-mod list and the loader that reads the mod folders at start. It reads each
 * folder's About/About.xml packageId and every XML file under Defs, binds the static fields of
 * every [DefOf] class by field name, then runs every [StaticConstructorOnStartup] class's static
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse;

[AttributeUsage(AttributeTargets.Class)]
public class StaticConstructorOnStartup : Attribute { }

public class Def
{
    public string defName = "";
    public override string ToString() => defName;
}

public class ThingDef : Def
{
    public Type thingClass = typeof(Thing);
    public IngestibleProperties? ingestible;
    public bool hasInteractionCell;
    public Traversability passability;
    public int stackLimit = 1;
    public bool IsIngestible => ingestible != null;
}

public class IngestibleProperties
{
    public float nutrition;
}

public enum Traversability { Standable, Impassable }

public class HediffDef : Def { }

public class LifeStageDef : Def
{
    public bool isBaby;
    public float foodMaxFactor = 1f;
}

public class NeedDef : Def
{
    public Type needClass = typeof(Need);
    public bool allowBabies;
}

public class StatDef : Def
{
    public readonly StatWorker Worker = new();
}

public class JobDef : Def
{
    public Type driverClass = null!;
}

public class WorkGiverDef : Def
{
    public Type giverClass = null!;
    private WorkGiver? worker;

    public WorkGiver Worker
    {
        get
        {
            if (worker == null)
            {
                worker = (WorkGiver)Activator.CreateInstance(giverClass)!;
                worker.def = this;
            }
            return worker;
        }
    }
}

public class ReservationLayerDef : Def { }

public static class DefDatabase<T> where T : Def
{
    public static IEnumerable<T> AllDefs => PlayDataLoader.defs.OfType<T>();

    public static T? GetNamed(string defName, bool errorOnFail = true)
    {
        var def = AllDefs.FirstOrDefault(d => d.defName == defName);
        if (def == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}");
        return def;
    }
}

public static class Log
{
    public static void Message(string text) => Console.WriteLine(text);
    public static void Warning(string text) => Console.WriteLine("Warning: " + text);
    public static void Error(string text) => Console.WriteLine("Error: " + text);
}

public class ModMetaData
{
    public string PackageId = "";
    public string RootDir = "";
}

public static class ModLister
{
    internal static readonly List<ModMetaData> activeMods = [];

    /// <summary>
    /// Package ids compare without case; ignorePostfix also drops a trailing "_steam".
    /// </summary>
    public static ModMetaData? GetActiveModWithIdentifier(string identifier, bool ignorePostfix = false) =>
        activeMods.FirstOrDefault(m => string.Equals(
            Strip(m.PackageId, ignorePostfix), Strip(identifier, ignorePostfix), StringComparison.OrdinalIgnoreCase));

    private static string Strip(string id, bool ignorePostfix) =>
        ignorePostfix && id.EndsWith("_steam", StringComparison.OrdinalIgnoreCase) ? id.Substring(0, id.Length - 6) : id;
}

public static class PlayDataLoader
{
    internal static readonly List<Def> defs = [];
    private static List<Type> types = [];

    public static void LoadAllPlayData(IEnumerable<string> modFolders)
    {
        types = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(TypesOf).ToList();
        foreach (var folder in modFolders)
        {
            var about = Path.Combine(folder, "About", "About.xml");
            if (File.Exists(about))
            {
                var packageId = XDocument.Load(about).Root!.Element("packageId")!.Value.Trim();
                ModLister.activeMods.Add(new ModMetaData { PackageId = packageId, RootDir = folder });
            }
            var defsDir = Path.Combine(folder, "Defs");
            if (!Directory.Exists(defsDir)) continue;
            foreach (var file in Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (var element in XDocument.Load(file).Root!.Elements())
                {
                    var defType = types.First(t => t.Name == element.Name.LocalName && typeof(Def).IsAssignableFrom(t));
                    defs.Add((Def)Read(element, defType));
                }
            }
        }

        // A DefOf field with no def of its name is left null without any message. The game logs an
        // error in that case.
        foreach (var defOf in types.Where(t => t.IsDefined(typeof(DefOf), false)))
        {
            foreach (var field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                field.SetValue(null, defs.FirstOrDefault(d => field.FieldType.IsInstanceOfType(d) && d.defName == field.Name));
        }
        foreach (var type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }

    private static IEnumerable<Type> TypesOf(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
    }

    /// <summary>
    /// Each child element sets the public field of its name: text, a number, a bool, an enum, a
    /// Type by full name, or a nested object read the same way.
    /// </summary>
    private static object Read(XElement element, Type type)
    {
        var obj = Activator.CreateInstance(type)!;
        foreach (var child in element.Elements())
        {
            var field = type.GetField(child.Name.LocalName)
                ?? throw new InvalidDataException($"{type.Name} has no field {child.Name.LocalName}");
            var text = child.Value.Trim();
            // Lists and references to other defs by defName can't be read here, because a
            // def-typed child element becomes a new nested object. The game's loader resolves such
            // a reference to the loaded def.
            object value = field.FieldType == typeof(Type) ? types.First(t => t.FullName == text)
                : field.FieldType == typeof(string) ? text
                : field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text)
                : field.FieldType.IsPrimitive ? Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture)
                : Read(child, field.FieldType);
            field.SetValue(obj, value);
        }
        return obj;
    }
}
