/*
 * Shows a small WPF window that updates the launcher and then starts the patcher. On load it
 * resolves the root, home, configuration and directories, holds the engine lock, and runs
 * Engine.Update on a worker thread while progress updates the label. It then launches
 * Ixrirel.Patcher.exe with the root as the --game argument. Closing the window during the work
 * only requests cancellation, and the finally block closes it afterwards, which ends app.Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixrirel
{
  public class Start
  {
    [STAThread]
    public static void Main()
    {
      var running = true;
      var cancel = new CancellationTokenSource();
      var app = new Application();
      var label = new TextBlock { Text = "Verificare launcher…", FontSize = 15, Foreground = Brushes.Wheat, TextWrapping = TextWrapping.Wrap, Margin = new Thickness( 20 ) };
      var w = new Window { Title = "Ixrirel2 • Launcher", Width = 425, Height = 125, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = new SolidColorBrush( Color.FromRgb( 30, 23, 22 ) ), Content = label };
      // While work runs, a close request is vetoed and becomes a cancellation. The Close in
      // finally goes through because running is false by then.
      w.Closing += ( s, e ) => { if ( running ) { e.Cancel = true; cancel.Cancel(); } };
      w.Loaded += async ( s, e ) =>
      {
        try
        {
          var root = Path.GetFullPath( AppDomain.CurrentDomain.BaseDirectory ).TrimEnd( Path.DirectorySeparatorChar );
          // Trimming a drive root such as "C:\" leaves the drive-relative "C:", so the separator
          // is restored.
          if ( root.Length == 2 && root [ 1 ] == ':' ) root += Path.DirectorySeparatorChar;
          var main = Layout.Home( root );
          var cfg = Layout.Configuration( main );
          var state = Disk.Safe( main, "state/launcher" );
          var dir = Disk.Safe( main, "app" );
          using ( var net = new Network() )
          {
            var engine = new Engine( dir, state, "launcher", Format.PublicKey(), new Uri( cfg.feed ), net );
            using ( engine.Lock() )
            {
              Action<Step> show = x => label.Text = x.phase + " launcher\n" + x.file + "   " + ( x.total > 0 ? 100 * x.done / x.total + "%" : "" );
              // Progress created on the UI thread posts show back to that thread, so the worker
              // never touches the label directly.
              IProgress<Step> progress = new Progress<Step>( show );
              await Task.Run( () => engine.Update( progress.Report, cancel.Token ) );
              // This check keeps the patcher from starting if Update returned normally after
              // cancellation.
              cancel.Token.ThrowIfCancellationRequested();
              // Combining with "." keeps the quoted path from ending in a backslash, which would
              // escape the closing quote.
              Process.Start( new ProcessStartInfo( Disk.Safe( dir, "Ixrirel.Patcher.exe" ) ) { WorkingDirectory = dir, UseShellExecute = false, Arguments = "--game \"" + Path.Combine( root, "." ) + "\"" } );
            }
          }
        } catch ( OperationCanceledException ) {
          return;
        } catch ( Exception x ) {
          // Errors that follow a cancellation are not shown.
          if ( !cancel.IsCancellationRequested ) MessageBox.Show( w, x.Message, "Actualizarea launcherului", MessageBoxButton.OK, MessageBoxImage.Warning );
          return;
        } finally {
          running = false;
          w.Close();
        }
      };
      app.Run( w );
    }
  }
}
