// The start: does the host's part and no more. It runs the stand-in engine (stubs/) with its world update
// thread, has the stand-in MonkeyLoader load ContactNotes.dll as it loads a mod, and turns typed lines into
// what a player does, printing what the player would see. Logs go to stderr; `--log Trace` sets their level.
using System.Globalization;
using FrooxEngine;
using FrooxEngine.UIX;
using MonkeyLoader;
using MonkeyLoader.Logging;
using MonkeyLoader.Resonite.DataFeeds.Settings;
using SkyFrost.Base;

Logger.Level = args is ["--log", var level] ? Enum.Parse<LoggingLevel>(level, true) : LoggingLevel.Info;
NotificationPanel.Shown += (title, message, color) => Console.WriteLine(
    $"[toast, {(color == RadiantUI_Constants.Dark.GREEN ? "green" : color == RadiantUI_Constants.Dark.RED ? "red" : color)}] {title}: {Escape(message)}");

var engine = new Engine();
engine.Start();
var world = engine.Userspace;
var mod = Mod.Load(Path.Combine(AppContext.BaseDirectory, "ContactNotes.dll"));
Settle();
ContactsDialog? dialog = null;

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line);
    var (command, rest) = line.Trim().Split(' ', 2) is [var first, var second] ? (first, second.Trim()) : (line.Trim(), "");
    switch (command)
    {
        case "":
            continue;
        case "open":
            OnWorld(() => dialog = world.RootSlot.AddSlot("Contacts").AttachComponent<ContactsDialog>());
            break;
        case "select" or "type" or "show" when dialog is null:
            Console.WriteLine("The contacts dialog isn't open; open it first.");
            break;
        case "select":
            OnWorld(() => dialog!.SelectedContact = rest.Length == 0 ? null : new Contact { ContactUserId = rest });
            break;
        case "type":
            OnWorld(() => Type(dialog!.Slot, rest.Replace("\\n", "\n")));
            break;
        case "show":
            OnWorld(() => Show(dialog!.Slot, 0));
            break;
        case "set" or "reset":
            var (name, value) = rest.Split(' ', 2) is [var id, var typed] ? (id, typed) : (rest, "");
            var key = mod.ConfigSections.SelectMany(section => section.Keys).FirstOrDefault(key => key.Id == name);
            if (key is null)
                Console.WriteLine($"There's no setting \"{name}\".");
            else if (command == "reset")
                OnWorld(key.Reset);
            else
                OnWorld(() => Console.WriteLine(key.SetValue(Parse(value, key.ValueType), "Settings")
                    ? $"{key.Id} is {key.GetValue()}." : $"{key.Id} refuses \"{value}\"."));
            break;
        case "save":
            OnWorld(mod.SaveConfig);
            break;
        case "settings":
            OnWorld(() =>
            {
                var (path, items) = SettingsPage.OpenAsync(rest.Split('/')).GetAwaiter().GetResult();
                Console.WriteLine(string.Join("/", path) + ":");
                foreach (var item in items)
                    Console.WriteLine($"  {Escape(item.Label)}" + (item is DataFeedCategory ? $"  > {string.Join("/", path)}/{item.ItemKey}" : ""));
            });
            break;
        case "wait":
            Thread.Sleep(int.TryParse(rest, out var milliseconds) ? milliseconds : 0);
            break;
        default:
            Console.WriteLine("Commands: open, select [contact id], type <text>, show, set <Key> <value>, reset <Key>, save, settings <path>, wait <ms>, quit");
            break;
    }
    Settle();
}

OnWorld(mod.Shutdown);
Settle();
engine.Shutdown();

// Runs a player's action on the world's update thread, where FrooxEngine handles input, and waits for it.
void OnWorld(Action action)
{
    var done = new TaskCompletionSource();
    world.RunSynchronously(() =>
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        done.SetResult();
    });
    done.Task.Wait();
}

// A player acts at a player's pace: the next line waits until the world and the background work that the last
// one started have settled (a few quiet updates in a row), so piped input gives the same output every time.
void Settle()
{
    for (int quiet = 0, tries = 0; quiet < 3 && tries < 3000; tries++)
    {
        var completed = ThreadPool.CompletedWorkItemCount;
        OnWorld(() => { });
        Thread.Sleep(10);
        ThreadPool.GetAvailableThreads(out var available, out _);
        ThreadPool.GetMaxThreads(out var max, out _);
        var idle = ThreadPool.PendingWorkItemCount == 0 && available == max && completed == ThreadPool.CompletedWorkItemCount;
        quiet = idle ? quiet + 1 : 0;
    }
}

static object? Parse(string text, Type type)
{
    try
    {
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
    catch (FormatException)
    {
        return null;
    }
}

static void Type(Slot dialog, string text)
{
    var field = Find<TextField>(dialog);
    if (field is null)
        Console.WriteLine("There's no notes field to type in.");
    else
        field.TargetString = text;
}

static T? Find<T>(Slot slot) where T : Component => !slot.ActiveSelf ? null
    : slot.GetComponent<T>() ?? slot.Children.Select(Find<T>).FirstOrDefault(found => found is not null);

// The dialog as the player sees it: how its height is split, and each text and field that shows.
static void Show(Slot slot, int depth)
{
    if (!slot.ActiveSelf)
        return;
    if (depth == 2 && slot.GetComponent<RectTransform>() is { } rect)
        Console.WriteLine($"{slot.Name}: {rect.AnchorMin.Value.y:0.00} to {rect.AnchorMax.Value.y:0.00} of the height");
    if (slot.GetComponent<Text>() is { } text)
        Console.WriteLine("  text: " + Escape(text.Content.Value));
    if (slot.GetComponent<TextField>() is { } field)
        Console.WriteLine("  notes field: " + Escape(field.TargetString));
    foreach (var child in slot.Children)
        Show(child, depth + 1);
}

static string Escape(string text) => text.Replace("\n", "\\n");
