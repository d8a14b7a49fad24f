using Galnenex.Agent.Automation.Desktop;
using Galnenex.Agent.Automation.Web;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Execution.Commands;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galnenex.Agent.Execution;

/// <summary>
/// Wires the execution engine: every command, the condition evaluator and
/// the engine itself, with the automation factories left as overridable defaults.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTask1Execution(this IServiceCollection services)
    {
        // Text encodings outside ASCII and UTF-8 ship in a side package;
        // register it once so reading an ANSI CSV never depends on the host.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Every executor is added as another ICommandExecutor, so resolving the collection yields
        // them all; a second registration adds a command rather than replacing one.
        services.AddSingleton<ICommandExecutor, CommentExecutor>();
        services.AddSingleton<ICommandExecutor, LogExecutor>();
        services.AddSingleton<ICommandExecutor, LogToFileExecutor>();
        services.AddSingleton<ICommandExecutor, DelayExecutor>();
        // A factory is used where a dependency may be absent: GetService hands the executor null
        // instead of failing when no prompt, credential or client service is registered.
        services.AddSingleton<ICommandExecutor>(provider => new MessageBoxExecutor(provider.GetService<IUserPrompt>()));
        services.AddSingleton<ICommandExecutor>(provider => new SetExecutor(provider.GetService<ICredentialProvider>()));
        services.AddSingleton<ICommandExecutor>(provider => new PromptExecutor(provider.GetService<IUserPrompt>()));
        services.AddSingleton<ICommandExecutor, InputExecutor>();
        services.AddSingleton<ICommandExecutor, OutputExecutor>();
        services.AddSingleton<ICommandExecutor, VariableExecutor>();
        services.AddSingleton<ICommandExecutor, ExcelExecutor>();
        services.AddSingleton<ICommandExecutor, XmlExecutor>();
        services.AddSingleton<ICommandExecutor, JsonExecutor>();
        services.AddSingleton<ICommandExecutor, PdfExecutor>();
        services.AddSingleton<ICommandExecutor, CsvExecutor>();
        services.AddSingleton<ICommandExecutor, ZipExecutor>();
        services.AddSingleton<ICommandExecutor, ClipboardExecutor>();
        services.AddSingleton<ICommandExecutor, ProcessExecutor>();
        services.AddSingleton<ICommandExecutor, JavaScriptExecutor>();
        services.AddSingleton<ICommandExecutor, DatabaseExecutor>();
        services.AddSingleton<ICommandExecutor, FileExecutor>();
        services.AddSingleton<ICommandExecutor, FolderExecutor>();
        services.AddSingleton<ICommandExecutor, RunExecutor>();
        // The engine runs the called task, and the engine takes every executor, this one included: it is
        // resolved at the call, not here. Without a task resolver runtask says the tasks are missing.
        services.AddSingleton<ICommandExecutor>(provider =>
            new RunTaskExecutor(provider.GetRequiredService<ExecutionEngine>, provider.GetService<ITaskResolver>()));
        services.AddSingleton<ICommandExecutor>(provider =>
            new MailExecutor(provider.GetService<ICredentialProvider>(), provider.GetService<IServerMail>()));
        services.AddSingleton<ICommandExecutor>(provider => new RestApiExecutor(provider.GetService<ICredentialProvider>()));
        services.AddSingleton<ICommandExecutor>(provider => new AiExecutor(provider.GetService<IAiClient>()));
        services.AddSingleton<ICommandExecutor>(provider => new StopTaskExecutor(provider.GetService<ITaskControlClient>()));
        services.AddSingleton<ICommandExecutor>(provider => new PauseTaskExecutor(provider.GetService<ITaskControlClient>()));
        services.AddSingleton<ICommandExecutor>(provider => new ResumeTaskExecutor(provider.GetService<ITaskControlClient>()));
        services.AddSingleton<ICommandExecutor>(provider => new HumanTaskExecutor(provider.GetService<IHumanTaskClient>()));
        services.AddSingleton<ICommandExecutor>(provider => new QueueExecutor(provider.GetService<IWorkQueueClient>()));

        // The web automation defaults to Playwright; a host can swap the
        // options or register another factory ahead of these defaults.
        services.TryAddSingleton(new WebAutomationOptions());
        // TryAdd keeps whatever a host registered before this call, so these are fallbacks only
        // when the host registers first.
        services.TryAddSingleton<IWebAutomationFactory, PlaywrightWebAutomationFactory>();
        services.TryAddSingleton<IWebExplorerFactory, WebExplorerFactory>();
        services.AddSingleton<ICommandExecutor, BrowserExecutor>();
        services.AddSingleton<ICommandExecutor, CaptureExecutor>();

        // The desktop defaults to FlaUI. Its probe is split out from the
        // factory so the condition evaluator can ask about windows without
        // pulling in the whole factory.
        services.TryAddSingleton<IDesktopAutomationFactory, FlaUiDesktopAutomationFactory>();
        // The probe is built with a null highlighter, so window checks from conditions never draw
        // on screen.
        services.TryAddSingleton<IWindowProbe>(provider => new FlaUiDesktopAutomation((IScreenHighlighter)null));
        services.AddSingleton<ICommandExecutor, WindowExecutor>();
        services.AddSingleton<ICommandExecutor, DesktopExecutor>();
        services.AddSingleton<ICommandExecutor, SendKeysExecutor>();
        services.AddSingleton<ICommandExecutor, MouseExecutor>();
        services.AddSingleton<ICommandExecutor, ScreenshotExecutor>();
        services.AddSingleton<ICommandExecutor, ImageExecutor>();
        services.TryAddSingleton<ISapGui, Galnenex.Agent.Automation.Desktop.Sap.SapGuiScripting>();
        services.AddSingleton<ICommandExecutor>(provider => new SapExecutor(provider.GetService<ISapGui>(), provider.GetService<ICredentialProvider>()));

        services.TryAddSingleton<IOcrEngine, WindowsOcr>();
        // The desktop factory is required here: resolving the OCR command fails if it is missing,
        // unlike the OCR engine, which may be null.
        services.AddSingleton<ICommandExecutor>(provider => new OcrExecutor(provider.GetRequiredService<IDesktopAutomationFactory>(), provider.GetService<IOcrEngine>()));

        services.TryAddSingleton<IDocumentImaging, WindowsDocumentImaging>();
        services.AddSingleton<ICommandExecutor>(provider => new DocumentExecutor(provider.GetService<IDocumentImaging>(), provider.GetService<IAiClient>()));

        // The wait is registered once and shared, so the condition evaluator
        // and the command list use the same instance.
        services.AddSingleton<WaitExecutor>();
        // Forwarding to the registered WaitExecutor keeps one instance; registering the type again
        // as ICommandExecutor would create a second one.
        services.AddSingleton<ICommandExecutor>(provider => provider.GetRequiredService<WaitExecutor>());

        // The evaluator is registered by its concrete type only, and its probe may be null if a
        // host removes the default.
        services.AddSingleton(provider => new ConditionEvaluator(provider.GetService<IWindowProbe>(), provider.GetRequiredService<WaitExecutor>()));
        services.TryAddSingleton<IScreenPictureTaker, GdiScreenPictureTaker>();
        // Added last so every executor above is already in the collection the engine receives.
        services.AddSingleton<ExecutionEngine>();
        return services;
    }
}
