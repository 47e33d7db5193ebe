// Stand-in for MonkeyLoader: its logging, its config keys and sections saved as JSON, its monkeys, and the
// loading of a mod assembly the way MonkeyLoader loads one.
using System.Collections;
using System.Reflection;
using HarmonyLib;
using MonkeyLoader.Configuration;
using MonkeyLoader.Logging;
using MonkeyLoader.Patching;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MonkeyLoader.Logging
{
    public enum LoggingLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace
    }

    /// <summary>Writes to the standard error stream, from <see cref="Level"/> up.</summary>
    public sealed class Logger(Logger? parent, string name)
    {
        public static LoggingLevel Level { get; set; } = LoggingLevel.Info;

        public string Name { get; } = parent is null ? name : $"{parent.Name}/{name}";

        public bool ShouldLog(LoggingLevel level) => level <= Level;

        public void Error(Func<object> message) => Log(LoggingLevel.Error, message);

        public void Warn(Func<object> message) => Log(LoggingLevel.Warn, message);

        public void Info(Func<object> message) => Log(LoggingLevel.Info, message);

        public void Debug(Func<object> message) => Log(LoggingLevel.Debug, message);

        public void Trace(Func<object> message) => Log(LoggingLevel.Trace, message);

        private void Log(LoggingLevel level, Func<object> message)
        {
            if (ShouldLog(level))
                Console.Error.WriteLine($"[{level}] [{Name}] {message()}");
        }
    }
}

namespace MonkeyLoader.Configuration
{
    public interface IConfigKeyValidator<in T>
    {
        bool IsValid(T value);
    }

    public interface IConfigKeyChangedEventArgs
    {
        bool HasValue { get; }

        string? Label { get; }
    }

    public sealed class ConfigKeyChangedEventArgs<T>(bool hasValue, T newValue, string? label) : IConfigKeyChangedEventArgs
    {
        public bool HasValue => hasValue;

        public T NewValue => newValue;

        /// <summary>Why it changed: "Load" when read from the file, "Settings" when typed, "Reset" when reset.</summary>
        public string? Label => label;
    }

    public delegate void ConfigKeyChangedEventHandler<T>(object sender, ConfigKeyChangedEventArgs<T> args);

    /// <summary>A key's value without its type, for loading, saving and the settings page.</summary>
    public interface IDefiningConfigKey
    {
        string Id { get; }

        Type ValueType { get; }

        object? GetValue();

        bool SetValue(object? value, string? eventLabel = null);

        void Reset();
    }

    public sealed class DefiningConfigKey<T>(string id, string? description = null, Func<T>? computeDefault = null,
        Predicate<T>? valueValidator = null) : IDefiningConfigKey, IEnumerable<IConfigKeyValidator<T>>
    {
        private readonly List<IConfigKeyValidator<T>> _validators = new();
        private T _value = computeDefault is null ? default! : computeDefault();

        public string Id => id;

        public string? Description => description;

        public Type ValueType => typeof(T);

        public event ConfigKeyChangedEventHandler<T>? Changed;

        public void Add(IConfigKeyValidator<T> validator) => _validators.Add(validator);

        public T GetValue() => _value;

        /// <summary>Refuses a value that a validator refuses; raises <see cref="Changed"/> when the value changes.</summary>
        public bool SetValue(T value, string? eventLabel = null)
        {
            if (!(valueValidator?.Invoke(value) ?? true) || !_validators.All(validator => validator.IsValid(value)))
                return false;

            if (EqualityComparer<T>.Default.Equals(_value, value))
                return true;

            _value = value;
            Changed?.Invoke(this, new(true, value, eventLabel));
            return true;
        }

        public void Reset() => SetValue(computeDefault is null ? default! : computeDefault(), "Reset");

        object? IDefiningConfigKey.GetValue() => _value;

        bool IDefiningConfigKey.SetValue(object? value, string? eventLabel) => value is T typed && SetValue(typed, eventLabel);

        public IEnumerator<IConfigKeyValidator<T>> GetEnumerator() => _validators.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The keys are the section's <see cref="IDefiningConfigKey"/> fields.</summary>
    public abstract class ConfigSection
    {
        public abstract string Id { get; }

        public abstract string Description { get; }

        public abstract Version Version { get; }

        public IEnumerable<IDefiningConfigKey> Keys => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Select(info => info.GetValue(this)).OfType<IDefiningConfigKey>();

        protected virtual void OnSave(JObject result, JsonSerializer jsonSerializer)
        {
            foreach (var key in Keys)
                result[key.Id] = key.GetValue() is { } value ? JToken.FromObject(value, jsonSerializer) : JValue.CreateNull();
        }

        internal void Save(JObject result, JsonSerializer jsonSerializer) => OnSave(result, jsonSerializer);

        internal void Load(JObject source, Logger logger)
        {
            foreach (var key in Keys)
            {
                if (source[key.Id] is { } token && !key.SetValue(token.ToObject(key.ValueType), "Load"))
                    logger.Warn(() => $"Ignored the saved value {token} of {Id}.{key.Id}, which it refuses.");
            }
        }
    }
}

namespace MonkeyLoader.Patching
{
    public enum PatchCompatibility
    {
        HookOnly,
        Modification
    }

    public interface IFeaturePatch
    {
        Type Feature { get; }

        PatchCompatibility Compatibility { get; }
    }

    /// <summary>Declares that a monkey patches a feature of the game.</summary>
    public sealed class FeaturePatch<TFeature>(PatchCompatibility compatibility) : IFeaturePatch
    {
        public Type Feature => typeof(TFeature);

        public PatchCompatibility Compatibility => compatibility;
    }

    public abstract class MonkeyBase
    {
        /// <summary>Hands the monkey its mod; returns its config section, if it has one.</summary>
        internal abstract ConfigSection? Attach(Mod mod);

        protected internal virtual IEnumerable<IFeaturePatch> GetFeaturePatches() => [];

        protected internal virtual bool OnEngineInit() => true;

        protected internal virtual bool OnEngineReady() => true;

        protected internal virtual bool OnShutdown(bool applicationExiting) => true;
    }

    public abstract class Monkey<TMonkey> : MonkeyBase where TMonkey : Monkey<TMonkey>
    {
        public static Mod Mod { get; private set; } = null!;

        public static Logger Logger { get; } = new(null, typeof(TMonkey).Name);

        internal override ConfigSection? Attach(Mod mod)
        {
            Mod = mod;
            return null;
        }
    }
}

namespace MonkeyLoader
{
    /// <summary>
    /// A loaded mod: its monkeys, created from its assembly, and its config, kept in
    /// <c>MonkeyLoader/Configs/&lt;mod id&gt;.json</c> under the current folder.
    /// </summary>
    public sealed class Mod
    {
        private static readonly List<Mod> _loaded = new();
        private readonly List<ConfigSection> _configSections = new();

        private Mod(Assembly assembly)
        {
            Id = assembly.GetName().Name!;
            Logger = new(null, Id);
            Monkeys = assembly.GetTypes().Where(type => !type.IsAbstract && typeof(MonkeyBase).IsAssignableFrom(type))
                .Select(type => (MonkeyBase)Activator.CreateInstance(type, true)!).ToArray();
        }

        public static IReadOnlyList<Mod> Loaded => _loaded;

        public string Id { get; }

        public Logger Logger { get; }

        public IReadOnlyList<MonkeyBase> Monkeys { get; }

        public IReadOnlyList<ConfigSection> ConfigSections => _configSections;

        private string ConfigPath => Path.Combine("MonkeyLoader", "Configs", Id + ".json");

        /// <summary>
        /// Creates the mod's monkeys and config, reads the config, applies each monkey's Harmony patches of the
        /// category named like its type, then runs <c>OnEngineInit</c> and <c>OnEngineReady</c>.
        /// </summary>
        public static Mod Load(string assemblyPath)
        {
            var mod = new Mod(Assembly.LoadFrom(assemblyPath));
            _loaded.Add(mod);
            foreach (var monkey in mod.Monkeys)
            {
                if (monkey.Attach(mod) is { } section)
                    mod._configSections.Add(section);
            }

            var saved = File.Exists(mod.ConfigPath) ? JObject.Parse(File.ReadAllText(mod.ConfigPath)) : new JObject();
            foreach (var section in mod._configSections)
            {
                if (saved[section.Id] is JObject values)
                    section.Load(values, mod.Logger);
            }

            var harmony = new Harmony(mod.Id);
            foreach (var monkey in mod.Monkeys)
            {
                foreach (var patch in monkey.GetFeaturePatches())
                    mod.Logger.Debug(() => $"{monkey.GetType().Name} patches {patch.Feature.Name} ({patch.Compatibility}).");
                harmony.PatchCategory(monkey.GetType().Assembly, monkey.GetType().Name);
            }

            mod.RunHooks(nameof(MonkeyBase.OnEngineInit), monkey => monkey.OnEngineInit());
            mod.RunHooks(nameof(MonkeyBase.OnEngineReady), monkey => monkey.OnEngineReady());
            return mod;
        }

        /// <summary>Writes the config, asking each section for its values.</summary>
        public void SaveConfig()
        {
            var result = new JObject();
            var serializer = JsonSerializer.CreateDefault();
            foreach (var section in _configSections)
            {
                var values = new JObject();
                section.Save(values, serializer);
                result[section.Id] = values;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, result.ToString());
        }

        /// <summary>The game exits: the config is saved and each monkey shut down.</summary>
        public void Shutdown()
        {
            SaveConfig();
            RunHooks(nameof(MonkeyBase.OnShutdown), monkey => monkey.OnShutdown(true));
        }

        private void RunHooks(string hook, Func<MonkeyBase, bool> run)
        {
            foreach (var monkey in Monkeys)
            {
                try
                {
                    if (!run(monkey))
                        Logger.Warn(() => $"{monkey.GetType().Name} failed {hook}.");
                }
                catch (Exception ex)
                {
                    Logger.Error(() => $"{monkey.GetType().Name} threw in {hook}:\n{ex}");
                }
            }
        }
    }
}
