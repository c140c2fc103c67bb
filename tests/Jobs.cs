/*
 * Runs the update jobs end to end against the Feed handler instead of a network. Each test takes
 * fresh folders from Temp, writes files with Put, publishes them with Feed.Publish, drives an
 * Engine and reads results with Text. Game builds the game-channel Engine with a Network over a
 * Feed serving the given folder. These members are internal so that Rules can reuse them through
 * using static.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ixrirel
{
  // One test a job, each through the calls as Start.Main joins them, with stubs/Feed.cs as the feed.
  public class Jobs
  {
    internal const string Exe = "metin2client.exe";
    /// <summary>
    /// The trailing slash matters: new Uri(Address, "blobs/...") resolves under /feed/ only because
    /// the base ends in a slash.
    /// </summary>
    internal static readonly Uri Address = new Uri( "https://localhost/feed/" );

    internal static string Temp()
    {
      // A new GUID gives each call its own folder, so tests never see each other's files.
      var dir = Path.Combine( Path.GetTempPath(), "ixrirel-" + Guid.NewGuid().ToString( "N" ) );
      Directory.CreateDirectory( dir );
      return dir;
    }

    internal static void Put( string dir, string path, string text )
    {
      // Creates missing parent folders first, so nested paths such as pack/root.pak can be
      // written.
      Directory.CreateDirectory( Path.GetDirectoryName( Path.Combine( dir, path ) ) );
      File.WriteAllText( Path.Combine( dir, path ), text );
    }

    internal static string Text( string dir, string path )
    {
      return File.ReadAllText( Path.Combine( dir, path ) );
    }

    internal static Engine Game( string feed, string game, string state, string clean )
    {
      return new Engine( game, state, "game", Format.PublicKey(), Address, new Network( new Feed( Address, feed ) ), clean );
    }

    [Fact]
    public async Task LauncherUpdatesItselfAndRefusesAnOlderList()
    {
      string home = Temp(), files = Temp(), feed = Temp();
      var cfg = Layout.Configuration( home );
      var state = Disk.Safe( home, "state/launcher" );
      var dir = Disk.Safe( home, "app" );
      // The Feed serves requests under cfg.feed, the address the engine fetches from, so the
      // launcher reads the published folder.
      var engine = new Engine( dir, state, "launcher", Format.PublicKey(), new Uri( cfg.feed ), new Network( new Feed( new Uri( cfg.feed ), feed ) ) );
      using ( engine.Lock() )
      {
        Put( files, "Ixrirel.Patcher.exe", "patcher 1" );
        Feed.Publish( feed, files, "launcher", 1 );
        // Update returns the sequence it installed: 1 here, then 2 after the next publish.
        Assert.Equal( 1, await engine.Update( x => { }, CancellationToken.None ) );
        Assert.Equal( "patcher 1", Text( dir, "Ixrirel.Patcher.exe" ) );
        Put( files, "Ixrirel.Patcher.exe", "patcher 2" );
        Feed.Publish( feed, files, "launcher", 2 );
        Assert.Equal( 2, await engine.Update( x => { }, CancellationToken.None ) );
        Assert.Equal( "patcher 2", Text( dir, "Ixrirel.Patcher.exe" ) );
        Put( files, "Ixrirel.Patcher.exe", "patcher old" );
        // Republishing sequence 1 after 2 was installed must be refused, leaving the installed
        // patcher at version 2.
        Feed.Publish( feed, files, "launcher", 1 );
        await Assert.ThrowsAsync<InvalidDataException>( () => engine.Update( x => { }, CancellationToken.None ) );
        Assert.Equal( "patcher 2", Text( dir, "Ixrirel.Patcher.exe" ) );
      }
    }

    [Fact]
    public async Task GameUpdatesFromTheCleanBaseAndRepairs()
    {
      string files = Temp(), feed = Temp(), game = Temp(), state = Temp(), clean = Temp();
      Put( files, Exe, "client" );
      Put( files, "pack/root.pak", "root" );
      Feed.Publish( feed, files, "game", 1 );
      // With an empty game folder and no clean base, the update throws an IOException naming the
      // client exe; once the clean folder holds that exe, the same publish installs.
      var e = await Assert.ThrowsAsync<IOException>( () => Game( feed, game, state, null ).Update( x => { }, CancellationToken.None ) );
      Assert.Contains( Exe, e.Message );
      Put( clean, Exe, "client" );
      await Game( feed, game, state, clean ).Update( x => { }, CancellationToken.None );
      Assert.Equal( "client", Text( game, Exe ) );
      Assert.Equal( "root", Text( game, "pack/root.pak" ) );
      // Editing an installed file and updating again restores the published text, and no backups
      // are left afterwards.
      Put( game, "pack/root.pak", "changed" );
      await Game( feed, game, state, clean ).Update( x => { }, CancellationToken.None );
      Assert.Equal( "root", Text( game, "pack/root.pak" ) );
      Assert.Empty( Directory.GetDirectories( Path.Combine( state, "backups" ) ) );
    }

    [Fact]
    public async Task CancelDuringInstallLeavesTheOldFiles()
    {
      string files = Temp(), feed = Temp(), game = Temp(), state = Temp(), clean = Temp();
      Put( game, Exe, "old client" );
      Put( game, "pack/root.pak", "old root" );
      Put( files, Exe, "client" );
      Put( files, "pack/root.pak", "root" );
      Put( clean, Exe, "client" );
      Feed.Publish( feed, files, "game", 1 );
      var cancel = new CancellationTokenSource();
      // As closing the window does, the first install step cancels the update.
      await Assert.ThrowsAsync<OperationCanceledException>( () => Game( feed, game, state, clean ).Update( x => { if ( x.phase == "Instalare" ) cancel.Cancel(); }, cancel.Token ) );
      // The cancelled install leaves both old files, no journal and no backups.
      Assert.Equal( "old client", Text( game, Exe ) );
      Assert.Equal( "old root", Text( game, "pack/root.pak" ) );
      Assert.False( File.Exists( Path.Combine( state, "journal.json" ) ) );
      Assert.Empty( Directory.GetDirectories( Path.Combine( state, "backups" ) ) );
    }

    [Fact]
    public void SettingsComeFromTheDefaultAndMustBeSecure()
    {
      var home = Temp();
      var cfg = Layout.Configuration( home );
      // Configuration writes launcher.json on first use, and the feed read back from it matches.
      var json = Text( home, "launcher.json" );
      Assert.Equal( cfg.feed, Disk.Read<Config>( Path.Combine( home, "launcher.json" ) ).feed );
      // An http scheme is refused, and so is a feed address without its trailing slash.
      Put( home, "launcher.json", json.Replace( "https:", "http:" ) );
      Assert.Throws<InvalidDataException>( () => Layout.Configuration( home ) );
      Put( home, "launcher.json", json.Replace( cfg.feed, cfg.feed.TrimEnd( '/' ) ) );
      Assert.Throws<InvalidDataException>( () => Layout.Configuration( home ) );
    }
  }
}
