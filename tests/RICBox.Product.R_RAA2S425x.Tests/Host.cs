using ElmerexNET.Core;
using ElmerexNET.Core.Events;
using ElmerexNET.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Python.Runtime;
using RICBox.Core.Events;
using RICBox.Product.R_RAA2S425x.ViewModels;
using Stylet;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RICBox.Product.R_RAA2S425x.Tests;

/// <summary>
/// Does the host's part: registers its services, lets the plug-in's factory configure the rest,
/// and makes the product and its view model as Plugin.Initialize does. Dialogs are answered by
/// the fakes below.
/// </summary>
internal sealed class Host : IDisposable, IHandleEvent<GlobalStatus>
{
    static Host()
    {
        // A WPF host has the pack URI scheme that Plugin's resource URI uses; register it as WPF does.
        UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        Environment.SetEnvironmentVariable("RICBOX_PRODUCT_PLUGIN_PATH", Directory.CreateTempSubdirectory("ricbox-").FullName);
    }

    public Host(string partNumber = "RAA2S4251B")
    {
        var services = new ServiceCollection();
        services.AddSingleton<IEventAgg>(Events);
        services.AddSingleton<IWindowManager>(Windows);
        services.AddSingleton<IPythonLogProvider>(new PythonLog());
        new PluginFactory().Configure(services);
        Scope = services.BuildServiceProvider().CreateScope();

        Device = new Raa2s425x(partNumber, "a");
        ViewModel = Get<Func<IRaa2s425xViewModel>>()();
        ViewModel.Initialize(Device);
        ViewModel.Ui = Ui;
        ViewModel.EventAggregator = Events;
        Events.Subscribe(this);
    }

    public EventAgg Events { get; } = new();
    public FakeWindowManager Windows { get; } = new();
    public FakeUi Ui { get; } = new();
    public IServiceScope Scope { get; }
    public Raa2s425x Device { get; }
    public IRaa2s425xViewModel ViewModel { get; }
    public List<string> Status { get; } = new();

    public T Get<T>() => Scope.ServiceProvider.GetRequiredService<T>();

    public List<RICBox.Core.ViewModels.MemoryDiff> Diffs(string memory) =>
        ViewModel.Diffs.AllDiffs.Where(d => d.MemType == memory).ToList();

    /// <summary>Waits for what a fire-and-forget call of the plug-in does.</summary>
    public static void Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }

    public object Field(string name) => ViewModel.DataFieldMap[name].ValueAsType;

    public long Number(string name) => Convert.ToInt64(Field(name));

    /// <summary>Connects, then activates a screen of the scope as the host shows a tab.</summary>
    public T ConnectedScreen<T>() where T : Screen
    {
        Connect();
        var screen = Get<T>();
        screen.Activate();
        return screen;
    }

    /// <summary>Sets the simulated chip's state (its sensor input, its link) in the driver stand-in.</summary>
    public void Chip(string attribute, object value) =>
        Device.Invoke(() => Device.PythonObject.GetAttr("device").SetAttr(attribute, value.ToPython()));

    /// <summary>Reads the simulated chip's state in the driver stand-in.</summary>
    public T ChipState<T>(string attribute) =>
        Device.Invoke(() => Device.PythonObject.GetAttr("device").GetAttr(attribute).As<T>());

    /// <summary>Whether the driver stand-in holds a measurement result under this name.</summary>
    public bool HasResult(string name) =>
        Device.Invoke(() => Device.PythonObject.GetAttr("results").InvokeMethod("__contains__", new PyString(name)).As<bool>());

    /// <summary>
    /// Connects as the host's button does, answering the Shadow question with
    /// <paramref name="overwriteShadow"/>, and waits for the overwrites that Connect leaves running.
    /// </summary>
    public bool Connect(bool overwriteShadow = true)
    {
        Windows.Answers.Enqueue(overwriteShadow);
        var connected = Task.Run(() => ViewModel.Connect(null)).Result;
        AfterConnect(overwriteShadow);
        return connected;
    }

    public void AfterConnect(bool overwriteShadow) =>
        Eventually(() => Diffs("Nvm").Count == 0 && Diffs("OutMem").Count == 0 && (!overwriteShadow || Diffs("Shadow").Count == 0));

    public void Handle(GlobalStatus e) => Status.Add(e.Message);

    /// <summary>
    /// Disposes the product as Plugin.OnDispose does; the scope is left alone, since disposing it
    /// would run Plugin.OnDispose, which needs WPF.
    /// </summary>
    public void Dispose() => Device.Dispose();

    private sealed class PythonLog : IPythonLogProvider
    {
    }
}

/// <summary>The host's window manager: shows a screen as its parent and answers dialogs.</summary>
internal sealed class FakeWindowManager : IWindowManager, IChildDelegate
{
    private readonly Dictionary<object, bool?> _results = new();

    /// <summary>Answers to question dialogs, in order; a question with none left is cancelled.</summary>
    public Queue<bool> Answers { get; } = new();
    public bool RememberAnswer { get; set; }
    public Action<RememberedQuestionsViewModel> OnSavedQuestions { get; set; } = _ => { };
    public List<object> Shown { get; } = new();
    public List<object> Closed { get; } = new();

    public void ShowWindow(object viewModel)
    {
        ((IScreen)viewModel).Parent = this;
        Shown.Add(viewModel);
    }

    public bool? ShowDialog(object viewModel)
    {
        ShowWindow(viewModel);
        switch (viewModel)
        {
            case QuestionViewModel question:
                question.IsRemember = RememberAnswer;
                if (Answers.Count > 0)
                    question.SetResultAndClose(Answers.Dequeue());
                else
                    question.RequestClose(false);
                break;
            case RememberedQuestionsViewModel saved:
                OnSavedQuestions(saved);
                saved.RequestClose(true);
                break;
            default:
                ((IScreen)viewModel).RequestClose(true);
                break;
        }
        return _results[viewModel];
    }

    public void CloseItem(object item, bool? dialogResult = null)
    {
        _results[item] = dialogResult;
        Closed.Add(item);
    }
}

/// <summary>The host's UI services: messages are recorded, file dialogs give the set path.</summary>
internal sealed class FakeUi : IUiServices, IMessageBoxService, IIODialogService, IDispatcherService
{
    public List<(string Kind, string Message, string Caption)> Messages { get; } = new();
    public string FilePath { get; set; }

    public IMessageBoxService MessageBox => this;
    public IIODialogService IODialog => this;
    public IDispatcherService Dispatcher => this;

    public void ShowMessage(string message, string caption) => Messages.Add(("Message", message, caption));
    public void ShowAlert(string message, string caption) => Messages.Add(("Alert", message, caption));
    public void ShowError(string message, string caption) => Messages.Add(("Error", message, caption));
    public string ShowSaveDialog(string title, string fileName, string filter) => FilePath;
    public string ShowOpenDialog(string title, string fileName, string filter) => FilePath;
    public void Send(Action action) => action();
    public void Post(Action action) => action();
}
