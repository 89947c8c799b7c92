/*
 * Drives the main view model through a test Host and checks connecting, read all and write all,
 * single registers, dumps, remembered questions, the status bar, the connection screen, a lost
 * link and the loading and message dialogs. Every yes or no answer a question will need is queued
 * in Windows.Answers before the call that asks it. Shown windows, closed windows, message boxes
 * and status texts are then checked from the host's records. Expected OutMem temperature results
 * follow (t + 40) * 128.
 */
using Python.Runtime;
using RICBox.Product.R_RAA2S425x.ViewModels;

namespace RICBox.Product.R_RAA2S425x.Tests;

/// <summary>The main view model's jobs, as the host and the plug-in's menus call them.</summary>
public class ProductViewModelTests
{
    /// <summary>
    /// This is the Shadow field most tests lock to a value and then compare against the chip.
    /// </summary>
    private const string GainCoeff = "Shadow.ApplCfg.Rx0016.BrsGainCoeff0";
    private const string ShadowQuestion = "Do you want to overwrite Shadow memory content in RICBox?";

    [Fact]
    public void Connect_reaches_command_mode_and_overwrites_Nvm_and_OutMem_but_Shadow_only_when_asked()
    {
        using var host = new Host();
        Assert.True(host.Connect(overwriteShadow: false));
        Assert.True(host.ViewModel.IsInCommandMode);
        // From the same formula with 25, (25 + 40) * 128 = 8320.
        Assert.Equal((25 + 40) * 128L, Convert.ToInt64(host.Field("OutMem.OutMem.Rx0002.CondRsltTAzc")));
        Host.Eventually(() => host.Status.Contains("Connected successfully"));
        // Answering no to this question leaves the virtual Shadow unlike the chip's, which the
        // next assertion relies on.
        Assert.Equal(ShadowQuestion, host.Windows.Shown.OfType<QuestionViewModel>().Single().Text);
        Assert.NotEmpty(host.Diffs("Shadow"));

        host.ViewModel.Disconnect();
        Assert.False(host.ViewModel.IsConnected);
        // The yes is queued before connecting, so the Shadow question asked by the custom-settings
        // connect is answered yes.
        host.Windows.Answers.Enqueue(true);
        Assert.True(Task.Run(host.ViewModel.ConnectWithCustomConnectionSettings).Result);
        host.AfterConnect(overwriteShadow: true);
        // 800 is the chip's Shadow value, the same one ReadRegister(0x16, "Shadow") brings in
        // below.
        Assert.Equal(800L, Convert.ToInt64(host.Field(GainCoeff)));
    }

    [Fact]
    public void Connect_reports_a_chip_that_does_not_reach_command_mode()
    {
        using var host = new Host();
        // Locking vdde at 3.3 keeps the chip out of command mode. Connect still returns true, and
        // the failure is only reported as a message.
        host.ViewModel.DataFieldMap["vdde"].SetAndLock(3.3);
        Assert.True(host.ViewModel.Connect(null));
        Assert.False(host.ViewModel.IsInCommandMode);
        Assert.Contains(("Error", "Failed to enter command mode", "Error"), host.Ui.Messages);
        // No Shadow question is shown when command mode was not reached.
        Assert.Empty(host.Windows.Shown);

        // Disconnect still closes the link.
        host.ViewModel.Disconnect();
        Assert.False(host.ViewModel.IsConnected);
    }

    [Fact]
    public async Task ReadAll_reads_the_chip_and_overwrites_after_the_question_and_WriteAll_writes_only_when_the_first_question_is_answered_yes()
    {
        using var host = new Host();
        host.Connect(overwriteShadow: false);
        // The chip measures again at another temperature: Read all brings its new OutMem.
        host.Chip("temperature_c", 85.0);
        // A new Shadow cycle makes the chip's OutMem hold the 85 degree result.
        await host.Device.StartCycleShadow();
        host.Windows.Answers.Enqueue(true);
        host.ViewModel.ReadAll();
        Host.Eventually(() => host.Diffs("Shadow").Count == 0);
        // This gives (85 + 40) * 128 = 16000.
        Assert.Equal((85 + 40) * 128L, host.Number("OutMem.OutMem.Rx0002.CondRsltTAzc"));

        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(11);
        // With the first write question answered no, nothing is written, so the chip's Shadow
        // still differs after it is read back.
        host.Windows.Answers.Enqueue(false);
        host.ViewModel.WriteAll();
        await host.Device.ReadMemory("Shadow");
        Assert.NotEmpty(host.Diffs("Shadow"));

        // Two yes answers are queued. The first lets WriteAll write, and the second is for the
        // further question that this write asks.
        host.Windows.Answers.Enqueue(true);
        host.Windows.Answers.Enqueue(true);
        host.ViewModel.WriteAll();
        Host.Eventually(() => host.Status.Contains("Shadow copied to NVM"));
        await host.Device.ReadMemory("Shadow");
        await host.Device.ReadMemory("Nvm");
        Assert.Empty(host.Diffs("Shadow"));
        // The chip's NVM now holds 11, so it is the one word where the device differs from the
        // virtual NVM.
        Assert.Equal(new[] { 11 }, host.Diffs("Nvm").Single().DeviceValue);
    }

    [Fact]
    public async Task Registers_are_read_into_the_virtual_copy_and_only_Shadow_is_written()
    {
        using var host = new Host();
        host.Connect(overwriteShadow: false);
        host.Windows.Answers.Enqueue(true);
        host.ViewModel.ReadRegister(0x16, "Shadow");
        Host.Eventually(() => Convert.ToInt64(host.Field(GainCoeff)) == 800);
        // Only register 0x16 was overwritten. Offset 0x11 still differs, so a register read does
        // not refresh the rest of the memory.
        Assert.Contains(host.Diffs("Shadow"), d => d.Offset == 0x11);

        // A register that changed on the chip since the last read is overwritten by its read.
        host.Chip("temperature_c", 85.0);
        await host.Device.StartCycleShadow();
        host.ViewModel.ReadRegister(0x02, "OutMem");
        // At 85 degrees this is (85 + 40) * 128 = 16000.
        Host.Eventually(() => Convert.ToInt64(host.Field("OutMem.OutMem.Rx0002.CondRsltTAzc")) == (85 + 40) * 128L);

        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(-3);
        host.ViewModel.WriteRegister(0x16, "Nvm");
        // A write to NVM is refused with an alert, and only Shadow can be written.
        Assert.Contains(("Alert", "Nvm memory can only be read!", "Registers"), host.Ui.Messages);
        host.ViewModel.WriteRegister(0x16, "Shadow");
        Host.Eventually(() => host.Status.Contains("Shadow memory write"));
        // Reading back one word at 0x16 shows that the chip now matches the locked -3.
        await host.Device.ReadMemory("Shadow", 0x16, 1);
        Assert.DoesNotContain(host.Diffs("Shadow"), d => d.Offset == 0x16);
    }

    [Fact]
    public async Task Dumps_save_the_chosen_memory_and_load_back_through_the_file_dialogs()
    {
        using var host = new Host();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Ui.FilePath is not set yet, so this save writes no file into the folder and adds no
        // status.
        await host.ViewModel.SaveDump("Shadow");
        Assert.Empty(Directory.GetFiles(folder));

        host.Ui.FilePath = Path.Combine(folder, "Nvm.ini");
        await host.ViewModel.SaveDump("Nvm");
        // The dump is an INI-style file headed by the memory's section name.
        Assert.StartsWith("[Nvm]", File.ReadAllText(host.Ui.FilePath));
        host.Ui.FilePath = Path.Combine(folder, "Shadow.ini");
        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(321);
        await host.ViewModel.SaveDump("Shadow");
        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(0);

        // LoadDump takes the last FilePath, which is Shadow.ini, and so restores the 321 that was
        // saved over the later 0.
        await host.ViewModel.LoadDump();
        Assert.Equal(321L, Convert.ToInt64(host.Field(GainCoeff)));
        // Here the Shadow dump loads 64 words.
        Assert.Contains(("Message", "Loaded 64 words into the virtual Shadow memory", "Information"), host.Ui.Messages);
        // Only three statuses appear because the first save, without a path, reported none.
        Assert.Equal(new[] { "Memory dump saved", "Memory dump saved", "Memory dump loaded" }, host.Status);
    }

    [Fact]
    public void Remembered_answers_are_saved_reused_and_edited_in_the_saved_notifications_dialog()
    {
        using var host = new Host();
        host.ViewModel.ShowSavedQuestions();
        Assert.Contains(("Message", "There are no saved notifications", "Information"), host.Ui.Messages);

        host.Windows.RememberAnswer = true;
        host.Windows.Answers.Enqueue(true);
        Assert.True(host.ViewModel.ShowQuestion("First?", "Test"));
        host.Windows.Answers.Enqueue(false);
        // Both answers are remembered, because RememberAnswer is set, and the second is asked with
        // UpdateCancel.
        Assert.False(host.ViewModel.ShowQuestion("Second?", "Test", QuestionOptions.UpdateCancel));
        host.Windows.RememberAnswer = false;
        var asked = host.Windows.Shown.Count;
        Assert.True(host.ViewModel.ShowQuestion("First?", "Test"));
        Assert.False(host.ViewModel.ShowQuestion("Second?", "Test"));
        // The remembered answers are reused without a new window, even where the options differ,
        // so the Shown count stays unchanged.
        Assert.Equal(asked, host.Windows.Shown.Count);

        // The dialog edits the saved list: delete one entry, delete all and restore, delete all.
        host.Windows.OnSavedQuestions = dialog => dialog.DeleteEntry("First?");
        host.ViewModel.ShowSavedQuestions();
        // After "First?" is deleted from the saved list it is asked again, and the queued no
        // answers it.
        host.Windows.Answers.Enqueue(false);
        Assert.False(host.ViewModel.ShowQuestion("First?", "Test"));
        host.Windows.OnSavedQuestions = dialog =>
        {
            dialog.DeleteAllEntries();
            // Restore brings back only "Second?", since "First?" was deleted in the earlier
            // dialog.
            dialog.Restore();
            Assert.Equal(new[] { "Second?" }, dialog.RememberedQuestions.Select(q => q.Text));
            dialog.DeleteAllEntries();
        };
        host.ViewModel.ShowSavedQuestions();
        host.ViewModel.ShowSavedQuestions();
        // The two matching messages come from the first call before anything was saved and from
        // the last call. The call just before it opens the dialog, which empties the list.
        Assert.Equal(2, host.Ui.Messages.Count(m => m.Message == "There are no saved notifications"));
    }

    [Fact]
    public async Task Status_bar_reads_writes_and_copies_the_memories_only_in_command_mode()
    {
        using var host = new Host();
        var statusBar = host.Get<CustomStatusBarViewModel>();
        statusBar.Activate();
        await statusBar.ReadShadow();
        // Before connecting, ReadShadow shows no question, because the chip is not in command
        // mode.
        Assert.Empty(host.Windows.Shown);

        host.Connect(overwriteShadow: false);
        Host.Eventually(() => host.Diffs("Nvm").Count == 0);
        // After connecting with the Shadow overwrite declined, NVM matches the chip but Shadow
        // does not.
        Assert.True(statusBar.IsShadowDiff);
        host.Windows.Answers.Enqueue(true);
        await statusBar.ReadShadow();
        Assert.False(statusBar.IsShadowDiff);
        Assert.Contains("Virtual Shadow overwritten", host.Status);

        host.Chip("temperature_c", 60.0);
        await host.Device.StartCycleShadow();
        await statusBar.ReadOutput();
        Assert.Contains("Virtual OutMem overwritten", host.Status);
        // At 60 degrees this is (60 + 40) * 128 = 12800.
        Assert.Equal((60 + 40) * 128L, Convert.ToInt64(host.Field("OutMem.OutMem.Rx0002.CondRsltTAzc")));

        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(44);
        host.Windows.Answers.Enqueue(true);
        await statusBar.WriteShadow();
        host.Windows.Answers.Enqueue(true);
        await statusBar.CopyShadowToNVM();
        await statusBar.ReadNVM();
        Assert.Contains("Virtual Nvm overwritten", host.Status);
        host.ViewModel.DataFieldMap[GainCoeff].SetAndLock(45);
        host.Windows.Answers.Enqueue(true);
        await statusBar.WriteShadow();
        host.Windows.Answers.Enqueue(true);
        // The NVM holds 44, written and copied before 45 was written. Copying it back makes the
        // chip's Shadow 44, while the virtual value stays 45.
        await statusBar.CopyNVMToShadow();
        await host.Device.ReadMemory("Shadow");
        Assert.Equal(new[] { 44 }, host.Diffs("Shadow").Single().DeviceValue);
        Assert.Equal(new[] { "Shadow copied to NVM", "NVM copied to Shadow" }, host.Status.Where(s => s.Contains("copied")));
        // Every loading dialog that was shown must also have been closed.
        Assert.All(host.Windows.Shown.OfType<LoadingViewModel>(), loading => Assert.Contains(loading, host.Windows.Closed));
    }

    [Fact]
    public async Task Connection_screen_probes_connects_closing_its_parent_on_success_and_follows_the_protocol()
    {
        using var host = new Host();
        var wizard = host.Get<ViewModels.Wizard.WizardViewModel>();
        var screen = host.Get<ConnectionSettingsViewModel>();
        // The wizard is shown as the screen's parent window, so its closing on a successful
        // connect can be checked.
        host.Windows.ShowWindow(wizard);
        wizard.Items.Add(screen);
        screen.Activate();
        // The screen starts on OWI, and setting serial_adapter_protocol to I2C switches both
        // flags.
        Assert.True(screen.IsOwi);

        await screen.Probe();
        Assert.Equal("2.4", host.Field("board_firmware_version"));
        host.ViewModel.DataFieldMap["serial_adapter_protocol"].SetAndLock("I2C");
        Assert.True(screen.IsI2c);
        Assert.False(screen.IsOwi);

        host.Chip("link_up", false);
        // With the link down, Connect throws PythonException and leaves the wizard open.
        await Assert.ThrowsAsync<PythonException>(screen.Connect);
        Assert.DoesNotContain(wizard, host.Windows.Closed);
        host.Chip("link_up", true);
        // The no answers the Shadow overwrite question asked during this connect.
        host.Windows.Answers.Enqueue(false);
        await screen.Connect();
        host.AfterConnect(overwriteShadow: false);
        Assert.True(host.ViewModel.IsConnected);
        Assert.Contains(wizard, host.Windows.Closed);
    }

    [Fact]
    public async Task A_lost_link_shows_Communication_Lost_and_rethrows()
    {
        using var host = new Host();
        var statusBar = host.Get<CustomStatusBarViewModel>();
        host.Connect();
        host.Chip("link_up", false);
        await Assert.ThrowsAsync<PythonException>(statusBar.ReadNVM);
        // Exactly one message is shown, captioned Communication Lost, before the exception reaches
        // the caller.
        Assert.Equal("Communication Lost", host.Ui.Messages.Single().Caption);
        host.Chip("link_up", true);
    }

    [Fact]
    public void Loading_dialog_marks_reading_until_disposed_and_message_dialog_closes_itself()
    {
        using var host = new Host();
        using (var loading = new LoadingViewModel("Working...", host.Windows, host.ViewModel))
        {
            // While a LoadingViewModel is alive IsReading is true and dump commands are disabled.
            // Disposing it clears IsReading.
            Assert.True(host.ViewModel.IsReading);
            Assert.False(host.ViewModel.CanExecuteDumpCommand());
        }
        Assert.False(host.ViewModel.IsReading);
        var message = new MessageViewModel("Result = 0");
        // This passes only when ShowDialog returns true.
        Assert.Null(host.Windows.ShowDialog(message) is true ? null : "not closed");
        message.CloseClick();
        // The message shows up twice in Closed, once when ShowDialog returns and once more from
        // CloseClick.
        Assert.Equal(2, host.Windows.Closed.Count(c => c == message));
    }
}
