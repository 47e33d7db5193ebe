// Stand-in for Resonite's engine (FrooxEngine): an engine with one world and its update thread, slots and
// components, the contacts dialog, the notification panel and the data feed items. Nothing is rendered.
using System.Runtime.CompilerServices;
using Elements.Core;
using FrooxEngine.UIX;
using SkyFrost.Base;

namespace FrooxEngine
{
    public sealed class Engine
    {
        public Engine() => Current = this;

        public static Engine Current { get; private set; } = null!;

        public SkyFrostInterface Cloud { get; } = new();

        public World Userspace { get; } = new("Userspace");

        public void Start()
        {
            Userspace.Start();
            Userspace.RunSynchronously(() => Userspace.RootSlot.AddSlot("Notifications").AttachComponent<NotificationPanel>());
        }

        public void Shutdown() => Userspace.Stop();
    }

    /// <summary>
    /// Queued actions and delayed ones run on the world's own update thread, the only one that may modify it.
    /// </summary>
    public sealed class World
    {
        private readonly List<Action> _queue = new();
        private readonly List<(int Updates, Action Action)> _delayed = new();
        private Thread? _thread;
        private volatile bool _running;

        public World(string name)
        {
            Name = name;
            RootSlot = new Slot(this, null, "Root");
        }

        public string Name { get; }

        public Slot RootSlot { get; }

        public bool CanCurrentThreadModify => Thread.CurrentThread == _thread;

        public void RunSynchronously(Action action)
        {
            lock (_queue)
                _queue.Add(action);
        }

        public void RunInUpdates(int updates, Action action)
        {
            lock (_queue)
                _delayed.Add((updates, action));
        }

        public void Start()
        {
            _running = true;
            _thread = new Thread(() =>
            {
                while (_running)
                {
                    Update();
                    Thread.Sleep(10);
                }
            }) { IsBackground = true, Name = Name };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join();
        }

        private void Update()
        {
            List<Action> due;
            lock (_queue)
            {
                for (var i = 0; i < _delayed.Count; i++)
                    _delayed[i] = (_delayed[i].Updates - 1, _delayed[i].Action);
                due = _delayed.Where(delayed => delayed.Updates <= 0).Select(delayed => delayed.Action).Concat(_queue).ToList();
                _delayed.RemoveAll(delayed => delayed.Updates <= 0);
                _queue.Clear();
            }

            foreach (var action in due)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[{Name}] Exception in a world update:\n{ex}");
                }
            }
        }
    }

    public sealed class Slot
    {
        private readonly List<Slot> _children = new();
        private readonly List<Component> _components = new();

        internal Slot(World world, Slot? parent, string name)
        {
            World = world;
            Parent = parent;
            Name = name;
        }

        public World World { get; }

        public Slot? Parent { get; }

        public string Name { get; set; }

        public bool ActiveSelf { get; set; } = true;

        public IReadOnlyList<Slot> Children => _children;

        public IReadOnlyList<Component> Components => _components;

        public Slot AddSlot(string name = "Slot")
        {
            var slot = new Slot(World, this, name);
            _children.Add(slot);
            return slot;
        }

        public T AttachComponent<T>() where T : Component, new()
        {
            var component = new T();
            _components.Add(component);
            component.Attach(this);
            return component;
        }

        public T? GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        public T GetComponentOrAttach<T>() where T : Component, new() => GetComponent<T>() ?? AttachComponent<T>();
    }

    public abstract class Component
    {
        public Slot Slot { get; private set; } = null!;

        public World World => Slot.World;

        internal void Attach(Slot slot)
        {
            Slot = slot;
            OnAttach();
        }

        protected virtual void OnAttach()
        {
        }

        public void RunSynchronously(Action action) => World.RunSynchronously(action);
    }

    public sealed class Sync<T>
    {
        /// <summary>
        /// This stub holds a plain value: setting it raises no change event, unlike the engine's
        /// Sync field.
        /// </summary>
        public T Value { get; set; } = default!;
    }

    /// <summary>
    /// The dialog's content holds the sessions column (an <see cref="Image"/>), which holds a masked content
    /// slot, which holds the root of <c>sessionsUi</c>. Selecting a contact runs <c>UpdateSelectedContact</c>.
    /// </summary>
    public sealed class ContactsDialog : Component
    {
        private UIBuilder sessionsUi = null!;
        private Contact? _selectedContact;

        public Contact? SelectedContact
        {
            get => _selectedContact;
            set
            {
                _selectedContact = value;
                UpdateSelectedContact();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnAttach()
        {
            var sessions = Slot.AddSlot("Content").AddSlot("Sessions");
            sessions.AttachComponent<Image>();
            var content = sessions.AddSlot("Content");
            content.AttachComponent<Mask>();
            sessionsUi = new UIBuilder(content.AddSlot("Sessions List"));
        }

        /// <summary>
        /// The body is empty in this stub, so selecting a contact builds nothing here, unlike the
        /// real dialog, which fills in the selected contact's sessions list. Anything shown for a
        /// contact comes from code added to this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSelectedContact()
        {
        }
    }

    public enum NotificationType
    {
        Information
    }

    public interface IAssetProvider<A>
    {
    }

    public sealed class AudioClip
    {
    }

    public static class RadiantUI_Constants
    {
        public static class Dark
        {
            public static readonly colorX GREEN = new(0.35f, 0.8f, 0.35f);
            public static readonly colorX RED = new(0.9f, 0.25f, 0.25f);
        }
    }

    /// <summary>Shows toasts. What would be drawn is handed to <see cref="Shown"/> instead.</summary>
    public sealed class NotificationPanel : Component
    {
        public static NotificationPanel? Current { get; private set; }

        /// <summary>A toast appeared: its title (or null), message and color.</summary>
        public static event Action<string?, string, colorX>? Shown;

        protected override void OnAttach() => Current = this;

        public static void ShowNotification(string? userId, string message, Uri? thumbnail, colorX color, NotificationType type)
        {
            var panel = Current;
            panel?.RunSynchronously(() => panel.AddNotification(userId, message, thumbnail, color, type, null, null, null));
        }

        private void AddNotification(string? userId, string message, Uri? thumbnail, colorX color, NotificationType type,
            string? title, Uri? overrideProfile, IAssetProvider<AudioClip>? clip) => Shown?.Invoke(title, message, color);
    }

    public sealed class SettingsDataFeed
    {
    }

    public class DataFeedItem
    {
        public string ItemKey { get; private set; } = string.Empty;

        public string Label { get; private set; } = string.Empty;

        /// <summary>
        /// Path and group keys are ignored in this stub, while the real item keeps them.
        /// </summary>
        public void InitBase(string itemKey, IReadOnlyList<string> path, IReadOnlyList<string> groupKeys, string label)
        {
            ItemKey = itemKey;
            Label = label;
        }
    }

    public sealed class DataFeedCategory : DataFeedItem
    {
    }
}
