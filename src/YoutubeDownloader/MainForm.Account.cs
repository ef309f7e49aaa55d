/*
 * Adds the account features to the main window. Each menu item runs through one wrapper that turns
 * service and parsing errors into a log line and a warning box. The account client is created on
 * first use, from an environment variable or the default address. Whether a profile is loaded
 * decides between the signed-in account queue and the anonymous free queue, for listing, sending
 * and removing alike. Sign-in falls back to an e-mail verification loop that can resend the code
 * before it verifies and signs in again.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace YoutubeDownloader;

/// <summary>The account menu: sign-in or registration with e-mail verification, the profile, and the
/// account queue when signed in or the free queue as a guest.</summary>
internal sealed partial class MainForm
{
    /// <summary>Names the account service's address; without it the app uses AccountClient.DefaultBaseUri.</summary>
    internal const string AccountServiceVariable = "SUPERTUBE_ACCOUNT_URL";
    /// <summary>
    /// Created on first access through Account and disposed in MainForm.Dispose.
    /// </summary>
    private AccountClient? _account;

    /// <summary>
    /// The variable is read once, at first use. An empty value falls back to the default, and a
    /// malformed one throws UriFormatException, which is one of the types the action wrapper
    /// catches.
    /// </summary>
    private AccountClient Account => _account ??= new AccountClient(
        Environment.GetEnvironmentVariable(AccountServiceVariable) is { Length: > 0 } address ? new Uri(address) : AccountClient.DefaultBaseUri);

    private ToolStripMenuItem BuildAccountMenu()
    {
        ToolStripMenuItem Item(string text, Func<Task> action)
        {
            ToolStripMenuItem item = new(text);
            // Each item runs through AccountActionAsync, so a failed request shows a message
            // instead of escaping the async click handler.
            item.Click += async (_, _) => await AccountActionAsync(action);
            return item;
        }
        return new ToolStripMenuItem("Cuenta", null,
            Item("Iniciar sesión o registrarse", ShowSignInAsync),
            Item("Mi cuenta", ShowProfileAsync),
            Item("Cola de la cuenta", ShowAccountQueueAsync),
            Item("Cerrar sesión", SignOutAsync));
    }

    /// <summary>Runs an account action; a failure of the service is shown with its message.</summary>
    private async Task AccountActionAsync(Func<Task> action)
    {
        // Only the listed exception types are caught; any other type propagates to the click
        // handler.
        try { await action(); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or InvalidOperationException or JsonException or ArgumentException or UriFormatException or TaskCanceledException)
        {
            Log("Cuenta: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Cuenta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>A small dialog of labelled text boxes; null when cancelled.</summary>
    private string[]? Ask(string title, params (string Label, bool Secret)[] fields)
    {
        var p = StudioTheme.Current;
        using Form dialog = new()
        {
            Text = title, Icon = StudioTheme.AppIcon, Font = Font, BackColor = p.Background, ForeColor = p.Text, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        TableLayoutPanel layout = new() { AutoSize = true, ColumnCount = 2, Padding = new Padding(16) };
        // ToArray runs the Select immediately, so label and box pairs are added in field order
        // before the buttons, and the two-column table puts each label beside its box.
        var boxes = fields.Select(field =>
        {
            TextBox box = new() { Width = 300, UseSystemPasswordChar = field.Secret, BackColor = p.Input, ForeColor = p.Text };
            layout.Controls.Add(new Label { Text = field.Label, AutoSize = true, Margin = new Padding(0, 6, 12, 4) });
            layout.Controls.Add(box);
            return box;
        }).ToArray();
        StudioButton accept = new() { Text = "Aceptar", Tag = "primary", DialogResult = DialogResult.OK, Size = new Size(110, 34) };
        StudioButton cancel = new() { Text = "Cancelar", DialogResult = DialogResult.Cancel, Size = new Size(110, 34) };
        FlowLayoutPanel buttons = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        // The right-to-left flow puts Cancelar, the first control added, at the far right, with
        // Aceptar to its left.
        buttons.Controls.AddRange([cancel, accept]);
        layout.Controls.Add(buttons);
        layout.SetColumnSpan(buttons, 2);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = accept;
        dialog.CancelButton = cancel;
        // Answers come back trimmed and in field order; an empty field gives an empty string,
        // never null.
        return dialog.ShowDialog(this) == DialogResult.OK ? boxes.Select(box => box.Text.Trim()).ToArray() : null;
    }

    private async Task ShowSignInAsync()
    {
        // An empty nickname means sign in only; a nickname asks the client to register.
        if (Ask("Iniciar sesión o registrarse", ("Correo", false), ("Contraseña", true), ("Apodo (solo para registrarse)", false)) is not { } answer) return;
        await SignInAsync(answer[0], answer[1], answer[2].Length > 0 ? answer[2] : null);
    }

    /// <summary>Signs in, or registers with a nickname; when the e-mail must be verified, asks for the code or resends it.</summary>
    internal async Task SignInAsync(string email, string password, string? nickname)
    {
        try
        {
            // Returns as soon as the client yields a profile. Only
            // EmailVerificationRequiredException leads to the code prompt; other errors reach the
            // wrapper.
            var profile = await Account.SignInAsync(email, password, nickname);
            Log("Sesión iniciada: " + profile.Nickname);
            return;
        }
        catch (EmailVerificationRequiredException ex)
        {
            Log("Cuenta: " + ex.Message);
        }
        // Repeats until a code is entered or the dialog is cancelled. An empty answer resends the
        // code and asks again, and cancelling leaves the user signed out.
        while (Ask("Verificar correo", ("Código recibido (vacío: reenviar)", false)) is { } code)
        {
            if (code[0].Length == 0)
            {
                await Account.ResendVerificationAsync(email, password);
                Log("Se reenvió el código de verificación a " + email + ".");
                continue;
            }
            // A rejected code throws out of this method and ends the loop, so the user has to
            // start sign-in again.
            await VerifyAndSignInAsync(email, password, code[0]);
            return;
        }
    }

    internal async Task VerifyAndSignInAsync(string email, string password, string code)
    {
        // The second sign-in is attempted only after the code has been accepted.
        await Account.VerifyEmailAsync(code);
        Log("Correo verificado.");
        var profile = await Account.SignInAsync(email, password);
        Log("Sesión iniciada: " + profile.Nickname);
    }

    private async Task ShowProfileAsync()
    {
        // Refreshing first makes the shown nickname, e-mail and premium date current. The four
        // requests run one after another, and any failure stops the dialog from showing.
        var profile = await Account.RefreshProfileAsync();
        var quota = await Account.QuotaAsync();
        StringBuilder text = new();
        // A null Limit shows as unlimited; otherwise the remaining count and the limit are shown,
        // for example "quedan 2 de 3".
        text.AppendLine($"Apodo: {profile.Nickname}").AppendLine($"Correo: {profile.Email}")
            .AppendLine("Premium: " + (string.IsNullOrEmpty(profile.PremiumUntil) ? "no" : "hasta " + profile.PremiumUntil))
            .AppendLine($"Cuota: {quota.Used} usadas, " + (quota.Limit is null ? "sin límite" : $"quedan {quota.Remaining} de {quota.Limit}") + $" (se renueva {quota.ResetAt.ToLocalTime():g})")
            .AppendLine().AppendLine("Pagos:");
        // Amounts arrive in minor units and are divided by 100 with invariant formatting, so 5000
        // USD shows as 50.00 USD.
        foreach (var payment in await Account.PaymentsAsync())
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0}  {1:0.00} {2}  {3}", payment.RecordedAt, payment.AmountMinor / 100.0, payment.Currency, payment.Reference));
        text.AppendLine().AppendLine("Historial:");
        foreach (var usage in await Account.HistoryAsync()) text.AppendLine($"  {usage.StartedAt}  {usage.VideoId}  {usage.Mode}  {usage.Status}");
        MessageBox.Show(this, text.ToString(), "Mi cuenta", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>The account queue when signed in, the free queue as a guest.</summary>
    internal Task<IReadOnlyList<AccountQueueItem>> AccountQueueAsync() => Account.Profile is null ? Account.FreeQueueAsync() : Account.QueueAsync();

    /// <summary>
    /// Uses the same Profile test as AccountQueueAsync, so removal reaches the queue that was
    /// listed.
    /// </summary>
    internal Task RemoveFromAccountQueueAsync(long id) => Account.Profile is null ? Account.RemoveFreeQueueItemAsync(id) : Account.RemoveQueueItemAsync(id);

    /// <summary>Sends the link box's video, or a playlist's entries read through yt-dlp, in the preferred format.</summary>
    internal async Task<IReadOnlyList<long>> SendLinkToAccountQueueAsync()
    {
        // The text is tried first as a single video and only then as a playlist; if both fail, the
        // user gets a message.
        var playlist = !YoutubeLink.TryParse(_link.Text, false, out var url);
        if (playlist && !YoutubeLink.TryParse(_link.Text, true, out url)) throw new InvalidOperationException("Pega primero el enlace de un video o una playlist.");
        // The bundled tool must be ready before QueryInfoAsync starts it.
        await BundledRuntime.EnsureReadyAsync();
        // A null result means yt-dlp failed, and QueryInfoAsync has already logged its error line.
        using var info = await QueryInfoAsync(url, playlist) ?? throw new InvalidOperationException("yt-dlp no pudo leer el enlace.");
        // The saved preferences, not a dialog, choose the remote format and extension.
        var (remote, format) = AccountFormat(_preferences.Options());
        IReadOnlyList<(string Id, string Title)> entries = playlist ? AccountPlaylistEntries(info.RootElement)
            : [(info.RootElement.GetProperty("id").GetString()!, info.RootElement.GetProperty("title").GetString()!)];
        // Sending nothing is refused, so an empty or fully filtered playlist never reaches the
        // service.
        if (entries.Count == 0) throw new InvalidOperationException("La playlist no tiene videos válidos.");
        var items = entries.Select(entry => new AccountQueueInput(entry.Id, entry.Title, remote, format)).ToList();
        // Signed in, the items go to the account queue; as a guest, they go to the free queue.
        var ids = Account.Profile is null ? await Account.EnqueueFreeAsync(items) : await Account.EnqueueAsync(items);
        Log($"Enviados a la cola {(Account.Profile is null ? "gratuita" : "de la cuenta")}: {ids.Count}");
        return ids;
    }

    private async Task ShowAccountQueueAsync()
    {
        var p = StudioTheme.Current;
        using Form dialog = new()
        {
            Text = Account.Profile is null ? "Cola gratuita (invitado)" : "Cola de la cuenta", Icon = StudioTheme.AppIcon, Font = Font, ClientSize = new Size(760, 420),
            BackColor = p.Background, ForeColor = p.Text, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
        };
        ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BackColor = p.Input, ForeColor = p.Text };
        list.Columns.Add("Título", 360);
        list.Columns.Add("Video", 130);
        list.Columns.Add("Formato", 150);
        list.Columns.Add("Agregado", 100);
        // Reload rebuilds the rows from the service each time and keeps each item's id in the
        // row's Tag for Quitar.
        async Task Reload()
        {
            list.Items.Clear();
            foreach (var item in await AccountQueueAsync())
                list.Items.Add(new ListViewItem([item.Title, item.VideoId, item.Format + " · " + item.Ext, item.CreatedAt]) { Tag = item.Id });
        }
        StudioButton send = new() { Text = "Enviar enlace actual", Tag = "primary", AutoSize = true, Height = 32 };
        StudioButton remove = new() { Text = "Quitar", AutoSize = true, Height = 32 };
        send.Click += async (_, _) => await AccountActionAsync(async () => { await SendLinkToAccountQueueAsync(); await Reload(); });
        remove.Click += async (_, _) => await AccountActionAsync(async () =>
        {
            // Removes the selected rows one request at a time. A failure stops the loop, leaves
            // the rest in place and skips the reload.
            foreach (ListViewItem row in list.SelectedItems) await RemoveFromAccountQueueAsync((long)row.Tag);
            await Reload();
        });
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        buttons.Controls.AddRange([send, remove]);
        // Adding the fill list first means the bottom button bar is docked first, so the list
        // takes only the space that remains.
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        // The first load happens before the dialog opens; if it fails, the wrapper reports the
        // error and the dialog never appears.
        await Reload();
        dialog.ShowDialog(this);
    }

    internal async Task SignOutAsync()
    {
        await Account.SignOutAsync();
        Log("Sesión cerrada.");
    }
}
