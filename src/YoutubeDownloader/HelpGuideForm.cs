/*
 * Builds the offline help window: a hero banner on top, a left column of chapter buttons, a
 * scrolling page on the right and a footer with a close button. The static Chapters table drives
 * all of it. BuildLayout makes one nav button per chapter, and SelectChapter rebuilds the right
 * page with a header plus one fact card per tip of the chosen chapter. _navButtons and _factCards
 * track those controls so highlighting and resizing don't have to search the control tree.
 * ResizePageItems runs after every rebuild and on every page resize, so each card keeps the page's
 * usable width.
 */
using System.Windows.Forms;

namespace YoutubeDownloader;

/// <summary>Native, offline user guide and help center.</summary>
internal sealed class HelpGuideForm : Form
{
    /// <summary>
    /// The first chapter's accent. It has the same RGB values as the red bar that HelpHeroPanel
    /// paints.
    /// </summary>
    private static readonly Color Red = Color.FromArgb(255, 32, 40);

    /// <summary>
    /// Array order sets the order of the nav buttons and the index that SelectChapter receives;
    /// index 0 is shown when the window opens. Each chapter's Accent tints its button, header and
    /// cards, and its Icon string is passed as a key to HelpGlyphPainter.Draw. Each chapter gets
    /// one fact card per tip.
    /// </summary>
    private static readonly HelpChapter[] Chapters =
    [
        new HelpChapter("01", "Empieza aquí", "Tres pasos para guardar un video o preparar una lista.", "play", Red,
            new HelpTip("Pega o abre un enlace", "Pega una URL válida de YouTube o navega en la página integrada. «Usar URL» copia la página abierta; «Descargar video actual» la envía directo. Búsquedas, canales y texto libre no son enlaces descargables.", "link"),
            new HelpTip("Elige qué guardar", "Cada descarga permite elegir video o audio, formato, calidad y destino. «Guardar como» propone el título del video y añade la extensión correcta. El modo inteligente permanece desactivado.", "format"),
            new HelpTip("Guarda y confirma", "La app comprueba que el archivo final se haya escrito. Si ya existe, pregunta antes de sobrescribirlo. La actividad muestra el resultado y la ubicación.", "check")),
        new HelpChapter("02", "Audio, video y calidad", "Escoge una versión real de YouTube y el formato que te sirve.", "format", Color.FromArgb(34, 194, 231),
            new HelpTip("Video con sonido", "Original conserva las pistas de la fuente. Si imagen y sonido vienen separados, la app los une localmente; puede usar MKV para evitar recomprimir. MP4 y WebM pueden requerir conversión.", "video"),
            new HelpTip("Solo audio", "MP3 se crea en este PC con FFmpeg. Otros formatos pueden conservar el audio original o convertirlo. WAV y FLAC no recuperan calidad que no existe en la fuente.", "audio"),
            new HelpTip("Resolución y versiones", "4K y 8K son límites de calidad: no agrandan un video que fue publicado en menor resolución. El selector ofrece las versiones que YouTube tenga disponibles.", "quality"),
            new HelpTip("Fragmentos en paralelo", "1 es la opción conservadora; 4 suele equilibrar velocidad y estabilidad; 8 puede acelerar fuentes compatibles. Si hay errores o límites, vuelve a 1.", "speed")),
        new HelpChapter("03", "Playlists y cola", "Descarga una colección en orden o envía un solo enlace directamente a Guardar como.", "queue", Color.FromArgb(255, 184, 58),
            new HelpTip("Elegir video o playlist", "Si el enlace pegado incluye list=, la app te avisa antes de consultar YouTube. Elige solo el video actual, toda la playlist o cancelar. Los archivos de una playlist se guardan en una subcarpeta.", "playlist"),
            new HelpTip("Cola o descarga directa", "«Agregar a la cola» prepara las opciones y el destino, sin iniciar la transferencia. «Procesar cola» trabaja un elemento a la vez. La descarga directa guarda un enlace sin añadirlo a la cola.", "queue"),
            new HelpTip("Pausar, continuar y cancelar", "«Pausar todo» deja terminar el elemento activo y evita que empiece el siguiente. «Continuar todo» retoma los pendientes. «Cancelar» detiene la operación activa y pausa la cola.", "pause"),
            new HelpTip("Reintentar o quitar", "Reintenta los elementos fallidos o cancelados y luego pulsa «Procesar cola». Quitar o vaciar la lista no borra archivos ya guardados; vaciar pide confirmación.", "retry")),
        new HelpChapter("04", "Guardar y encontrar archivos", "Los controles de carpeta te llevan al archivo elegido sin escribir rutas.", "folder", Color.FromArgb(50, 202, 126),
            new HelpTip("Destino de descarga", "«Guardar como» permite cambiar nombre y carpeta. Si la carpeta predeterminada no está disponible, elige otra ubicación local con espacio y permisos.", "folder"),
            new HelpTip("Abrir el archivo guardado", "«Archivo → Abrir carpeta de descargas» abre el destino actual. «Abrir carpeta de última descarga» localiza el último archivo; en la cola, usa la acción del elemento seleccionado.", "open"),
            new HelpTip("Si aparece un archivo existente", "La app pregunta si quieres sobrescribirlo. Si eliges conservarlo, la descarga anterior queda intacta y puedes seleccionar otro nombre o carpeta.", "check")),
        new HelpChapter("05", "Ventana y herramientas", "Encuentra cada control desde los menús superiores.", "settings", Color.FromArgb(165, 128, 255),
            new HelpTip("Archivo y Editar", "Archivo abre las carpetas o sale de la app. Editar permite pegar un enlace, pausar o continuar la cola y quitar todos sus elementos.", "menu"),
            new HelpTip("Ver", "Muestra u oculta el navegador integrado sin cerrar su sesión. También permite cambiar entre actividad y cola, limpiar el enlace o la actividad, ocultar el aviso final y maximizar la ventana.", "screen"),
            new HelpTip("Preferencias", "«Herramientas → Preferencias de descarga» configura tipo de archivo, formato, calidad y velocidad de fragmentos. Las opciones se preguntan en cada descarga.", "settings"),
            new HelpTip("Modo claro y oscuro", "El botón superior alterna Claro/Oscuro. El menú Ver permite cambiar el entorno gráfico. La app recuerda la selección.", "theme")),
        new HelpChapter("06", "Progreso y problemas", "Qué significan las barras y qué hacer si una descarga se detiene.", "progress", Color.FromArgb(255, 132, 66),
            new HelpTip("Barras de progreso", "La barra principal mide la pista actual; puede reiniciarse al pasar de video a audio. La otra cuenta los videos procesados de una playlist. Consultas y conversiones muestran actividad aunque no tengan porcentaje.", "progress"),
            new HelpTip("Verificación o HTTP 429", "YouTube puede pedir una verificación o limitar solicitudes. Completa la verificación personalmente en el navegador integrado y espera antes de reintentar; la app no la evita.", "shield"),
            new HelpTip("La consulta demora o no reconoce el enlace", "La consulta de título y versiones tiene un plazo de 60 segundos. Comprueba que pegaste la página de un video o playlist, no una búsqueda o un canal.", "clock"),
            new HelpTip("No se pudo guardar", "Lee Actividad: puede mostrar dónde quedó un archivo temporal recuperable. Revisa espacio y permisos, y prueba con otra carpeta local.", "folder")),
        new HelpChapter("07", "Acerca de y apoyo", "La ayuda está disponible sin conexión; el apoyo al proyecto es voluntario.", "heart", Color.FromArgb(244, 91, 153),
            new HelpTip("Abrir esta guía", "Pulsa F1 o ve a «Ayuda → Cómo funciona y guía de opciones». El menú «Acerca de» identifica el proyecto y sus componentes.", "help"),
            new HelpTip("Donar voluntariamente", "El menú Ayuda abre los datos publicados por el creador, permite copiarlos o ir a PayPal. La app no procesa pagos y donar no desbloquea funciones.", "heart"),
            new HelpTip("Sesión del navegador", "El navegador integrado puede iniciar sesión en YouTube dentro de la app. Su perfil permanece en este equipo; no hace falta abrir otro navegador para usarlo.", "screen"))
    ];

    /// <summary>
    /// Stacks the chapter buttons in a single column without wrapping. AutoScroll adds a scrollbar
    /// when the buttons don't fit the height.
    /// </summary>
    private readonly FlowLayoutPanel _navigation = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(4, 6, 4, 8) };
    /// <summary>
    /// Chapter page stack. Flow panels don't stretch their children, so ResizePageItems sets each
    /// child's width explicitly.
    /// </summary>
    private readonly FlowLayoutPanel _page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(6, 2, 16, 14) };
    /// <summary>
    /// Shares indexes with Chapters because BuildLayout adds one button per chapter in order.
    /// SelectChapter relies on this to highlight the matching button.
    /// </summary>
    private readonly List<HelpNavButton> _navButtons = [];
    /// <summary>
    /// Holds only the cards of the chapter on screen. SelectChapter clears and refills it on every
    /// selection.
    /// </summary>
    private readonly List<HelpFactCard> _factCards = [];
    /// <summary>
    /// Null until the first SelectChapter. ResizePageItems checks it because the page's SizeChanged
    /// can fire before any header exists.
    /// </summary>
    private HelpPageHeader? _pageHeader;

    internal HelpGuideForm()
    {
        Icon = StudioTheme.AppIcon;
        Text = "Ayuda · " + StudioTheme.ApplicationName;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 760);
        MinimumSize = new Size(830, 610);
        Font = new Font("Segoe UI", 10F);
        // Lets the form's KeyDown see Escape even while a child control such as a nav button has
        // focus.
        KeyPreview = true;
        BackColor = StudioTheme.Current.Background;
        ForeColor = StudioTheme.Current.Text;
        AccessibleName = "Centro de ayuda de " + StudioTheme.ApplicationName;
        // BuildLayout must run first. SelectChapter indexes _navButtons and fills _page, and both
        // are populated or docked here.
        BuildLayout();
        SelectChapter(0);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
    }

    private void BuildLayout()
    {
        StudioPalette p = StudioTheme.Current;
        // Three rows: a fixed 178 px hero, all remaining height for the content, and a fixed 48 px
        // footer.
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = p.Background, ColumnCount = 1, RowCount = 3 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 178F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        Controls.Add(root);

        HelpHeroPanel hero = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = "Imagen de SUPER TUBE y encabezado de ayuda" };
        // The labels sit at absolute positions inside the hero panel and have transparent
        // backgrounds, so the painted artwork and shading show behind the text.
        Label kicker = new() { Text = "CENTRO DE AYUDA   /   F1", Location = new Point(28, 24), AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(255, 89, 96), BackColor = Color.Transparent };
        Label title = new() { Text = "Que nada te saque del video.", Location = new Point(26, 54), Size = new Size(680, 45), Font = new Font("Segoe UI", 25F, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent, AutoEllipsis = true };
        Label subtitle = new() { Text = "Enlaces, formatos, playlists y controles: una guía rápida, clara y siempre a mano.", Location = new Point(30, 110), Size = new Size(700, 32), Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(235, 240, 245), BackColor = Color.Transparent, AutoEllipsis = true };
        hero.Controls.AddRange([kicker, title, subtitle]);
        root.Controls.Add(hero, 0, 0);

        TableLayoutPanel content = new() { Dock = DockStyle.Fill, Padding = new Padding(0, 13, 0, 10), BackColor = p.Background, ColumnCount = 2, RowCount = 1 };
        // The navigation column keeps a fixed 232 px width and the page column takes the rest.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 232F));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.Controls.Add(content, 0, 1);

        HelpSurface navBack = new() { Dock = DockStyle.Fill, Padding = new Padding(10), Margin = new Padding(0, 0, 12, 0) };
        Label navTitle = new() { Text = "EXPLORAR TEMAS", Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = p.Muted, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
        // The fill-docked list is added before the top-docked title. WinForms docks the
        // later-added control first, so the title claims its 34 px strip and the list fills only
        // what remains. Reversing the two adds would put the list underneath the title.
        navBack.Controls.Add(_navigation);
        navBack.Controls.Add(navTitle);
        content.Controls.Add(navBack, 0, 0);

        for (int i = 0; i < Chapters.Length; i++)
        {
            // A C# for loop shares one variable across all iterations. Without this copy, every
            // Click lambda would read the final value, Chapters.Length, and throw when clicked.
            int index = i;
            HelpNavButton nav = new(Chapters[i]) { Width = 202, Height = 48, Margin = new Padding(1, 3, 1, 4) };
            nav.Click += (_, _) => SelectChapter(index);
            _navigation.Controls.Add(nav);
            _navButtons.Add(nav);
        }

        HelpSurface pageBack = new() { Dock = DockStyle.Fill, Padding = new Padding(16), Margin = Padding.Empty };
        pageBack.Controls.Add(_page);
        content.Controls.Add(pageBack, 1, 0);
        // Recomputes card widths whenever the window, and so the page, is resized.
        _page.SizeChanged += (_, _) => ResizePageItems();

        TableLayoutPanel footer = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = p.Background, Padding = new Padding(2, 2, 0, 0) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The AutoSize column fits the close button, and the text column takes the remaining
        // width.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Label footerText = new() { Text = "SUPER TUBE DOWNLOADER X     •     Hecho para encontrar la respuesta y volver a descargar.", Dock = DockStyle.Fill, ForeColor = p.Muted, Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        // The Cancel DialogResult plus the CancelButton assignment below make this the form's
        // cancel button, which the Escape key also triggers.
        StudioButton close = new() { Text = "Cerrar guía", Tag = "primary", AutoSize = true, Height = 38, DialogResult = DialogResult.Cancel, AccessibleName = "Cerrar el centro de ayuda" };
        footer.Controls.Add(footerText, 0, 0);
        footer.Controls.Add(close, 1, 0);
        root.Controls.Add(footer, 0, 2);
        CancelButton = close;
    }

    /// <summary>
    /// Expects an index inside Chapters; an out-of-range index throws on the array read before any
    /// control changes. Highlights the matching button, disposes the previous page contents, then
    /// builds a header and one card per tip.
    /// </summary>
    private void SelectChapter(int index)
    {
        HelpChapter chapter = Chapters[index];
        for (int i = 0; i < _navButtons.Count; i++)
        {
            _navButtons[i].SetSelected(i == index);
        }

        // Suspends layout so the flow panel doesn't re-arrange itself after every single removal
        // and addition.
        _page.SuspendLayout();
        // Iterates a ToArray snapshot because removing from the collection while enumerating it
        // directly would break the enumeration. Removed controls are disposed explicitly because
        // Remove alone leaves their handles alive.
        foreach (Control child in _page.Controls.Cast<Control>().ToArray())
        {
            _page.Controls.Remove(child);
            child.Dispose();
        }

        // Clears the list so ResizePageItems never touches the cards that were just disposed.
        _factCards.Clear();
        // Heights are fixed here (112 for the header, 116 per card). Only widths follow the page
        // size.
        _pageHeader = new HelpPageHeader(chapter) { Height = 112, Margin = new Padding(0, 0, 0, 8) };
        _page.Controls.Add(_pageHeader);
        foreach (HelpTip tip in chapter.Tips)
        {
            HelpFactCard card = new(tip, chapter.Accent) { Height = 116, Margin = new Padding(0, 5, 4, 5) };
            _page.Controls.Add(card);
            _factCards.Add(card);
        }

        // Sets the widths before ResumeLayout, so layout runs once with final sizes.
        ResizePageItems();
        _page.ResumeLayout(true);
        // Scrolls back to the top so a newly selected chapter starts at its header, not at the
        // previous chapter's scroll offset.
        _page.ScrollControlIntoView(_pageHeader);
    }

    /// <summary>
    /// Gives the header and every card one shared width derived from the page's client area.
    /// </summary>
    private void ResizePageItems()
    {
        // Skips the update while the client width is tiny, as can happen while minimized or before
        // the first layout. Otherwise every card would collapse to the minimum width for no
        // reason.
        if (_page.ClientSize.Width < 100)
        {
            return;
        }

        // Subtracts the padding (6 + 16) and the vertical scrollbar width in every case, so a
        // scrollbar appearing never forces horizontal scrolling. For example, with width 800 and a
        // 17 px scrollbar: 800 − 22 − 17 − 4 = 757. Below that, 340 is the floor, and a narrower
        // page scrolls sideways instead.
        int width = Math.Max(340, _page.ClientSize.Width - _page.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
        if (_pageHeader is not null)
        {
            _pageHeader.Width = width;
        }

        foreach (HelpFactCard card in _factCards)
        {
            card.Width = width;
        }
    }
}
