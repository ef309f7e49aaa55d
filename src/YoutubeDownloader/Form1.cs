/*
 * Window whose constructor only builds the designer-defined layout.
 */
namespace YoutubeDownloader;

public partial class Form1 : Form
{
    public Form1()
    {
        // Creates the components container that Dispose later releases.
        InitializeComponent();
    }
}
