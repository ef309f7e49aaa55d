/*
 * Drives MainForm's account methods against a local Server started on a free port, with the
 * service's mail output captured in a StringWriter so the verification code can be read back. The
 * constructor points MainForm's account service variable and the yt-dlp library variable at that
 * server and directory before any form exists. Each test hands an async flow to Run, which starts
 * it once on the form's UI thread and answers the "Verificar correo" prompt whenever it appears.
 * Dispose stops the server.
 */
using StandInServer;
using Xunit;

namespace YoutubeDownloader.Tests;

/// <summary>MainForm's account code against the stand-in account service.</summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own server on a fresh port, so accounts and queues are not
    /// shared between tests.
    /// </summary>
    private readonly Server _service = new(TestLibrary.FreePort(), TestLibrary.Directory);
    /// <summary>
    /// Collects what the service mails; Run takes the last space-separated word of the whole
    /// trimmed text as the code, so it is always the most recently mailed one.
    /// </summary>
    private readonly StringWriter _mail = new();

    public AccountTests()
    {
        _service.Accounts.Log = _mail;
        // Set before MainForm is built in Run, so the form talks to this server's API path.
        Environment.SetEnvironmentVariable(MainForm.AccountServiceVariable, $"http://127.0.0.1:{_service.Port}/supertubedownloaderx/api/");
        Environment.SetEnvironmentVariable("YTDLP_STANDIN_LIBRARY", TestLibrary.Directory);
    }

    public void Dispose() => _service.Dispose();

    /// <summary>Runs the flow on the form's thread, typing the mailed code into the verification prompt.</summary>
    private void Run(Func<MainForm, Task> flow)
    {
        Task? running = null;
        UiThread.Run(() => new MainForm(), form =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Verificar correo") is { } prompt)
            {
                // The prompt's first control holds exactly one TextBox; Single throws if its
                // layout changes.
                prompt.Controls[0].Controls.OfType<TextBox>().Single().Text = _mail.ToString().Trim().Split(' ').Last();
                ((Button)prompt.AcceptButton).PerformClick();
                // Returning false keeps the ticks coming, so the flow can go on after the prompt
                // closes.
                return false;
            }
            // Started after the tick: a prompt shown at once would hold the tick, and the timer does not tick again under its own tick.
            running ??= Task.Factory.StartNew(() => flow((MainForm)form), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
            // The tick reports completion only when the flow's task has finished, faulted or not.
            return running.IsCompleted;
        }, 120);
        // Rethrows a failed assertion from the flow on the test thread. running is set by the
        // first tick that sees no prompt, and that same tick is the only place that can end the
        // run.
        running!.GetAwaiter().GetResult();
    }

    [Fact]
    public void Account_RegistersVerifiesSignsInQueuesAndSignsOut()
    {
        Run(async form =>
        {
            // Run answers any verification prompt this call raises, using the mailed code.
            await form.SignInAsync("ana@example.com", "secreto1", "ana");
            Assert.Contains("Sesión iniciada: ana", UiThread.Field<ListBox>(form, "_activity").Items.Cast<string>().Last());
            UiThread.Field<TextBox>(form, "_link").Text = "https://www.youtube.com/playlist?list=PLstandin0001";
            // The playlist link queues one item per entry, two here.
            var ids = await form.SendLinkToAccountQueueAsync();
            Assert.Equal(2, ids.Count);
            await form.RemoveFromAccountQueueAsync(ids[0]);
            var queue = await form.AccountQueueAsync();
            // After removing the first id, only the second clip is left, queued with format
            // "merge.best" and extension "mkv".
            Assert.Equal(("ZLKZKmdZEjM", "Clip de prueba dos", "merge.best", "mkv"), (queue.Single().VideoId, queue.Single().Title, queue.Single().Format, queue.Single().Ext));
            await form.SignOutAsync();
            // Signed out, the list is the guest's free queue.
            Assert.Empty(await form.AccountQueueAsync());
        });
    }

    [Fact]
    public void Guest_SendsToAndListsTheFreeQueue()
    {
        Run(async form =>
        {
            UiThread.Field<TextBox>(form, "_link").Text = "https://youtu.be/MtN1YnoL46Q";
            var id = (await form.SendLinkToAccountQueueAsync()).Single();
            Assert.Equal(id, (await form.AccountQueueAsync()).Single(item => item.VideoId == "MtN1YnoL46Q").Id);
            await form.RemoveFromAccountQueueAsync(id);
            Assert.DoesNotContain(await form.AccountQueueAsync(), item => item.Id == id);
        });
    }

    [Fact]
    public void SignIn_WithAWrongPasswordIsRefusedWithTheServiceMessage()
    {
        Run(async form =>
        {
            await form.SignInAsync("eva@example.com", "secreto1", "eva");
            // The same address with another password must fail, and the exception carries the
            // service's own message text.
            var refused = await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => form.SignInAsync("eva@example.com", "otra-clave", null));
            Assert.Equal("Correo o contraseña incorrectos.", refused.Message);
        });
    }
}
