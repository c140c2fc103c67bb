/*
 * Checks in isolation each rule the update jobs rely on: signature, key size, channel and path
 * checks in Format.Verify, resuming and hash checks in Network.Fetch, the limit, retries and https
 * rule of Network.Small, Engine.Recover, Disk.Safe and Engine.Lock. Server wraps an answer
 * function and records each request's Range, so tests can count attempts and see resume offsets.
 * Interrupted writes a half-applied install for Recover to handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Ixrirel.Jobs;

namespace Ixrirel
{
  // The rules that the update jobs rest on, a group each.
  public class Rules
  {
    // A misbehaving server: answers through the given function and keeps each request's Range.
    class Server : HttpMessageHandler
    {
      /// <summary>
      /// One entry per request, in order, with an empty string when no Range was sent, so Count is
      /// the number of attempts.
      /// </summary>
      public readonly List<string> ranges = new List<string>();
      private readonly Func<HttpRequestMessage, HttpResponseMessage> answer;

      public Server( Func<HttpRequestMessage, HttpResponseMessage> answer )
      {
        this.answer = answer;
      }

      protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken token )
      {
        // RangeHeaderValue.ToString gives the header form, such as bytes=5- for an open range from
        // byte 5.
        ranges.Add( request.Headers.Range == null ? "" : request.Headers.Range.ToString() );
        return Task.FromResult( answer( request ) );
      }
    }

    static HttpResponseMessage Status( HttpStatusCode code )
    {
      return new HttpResponseMessage( code ) { Content = new ByteArrayContent( new byte[ 0 ] ) };
    }

    static Catalog List( string channel, params string[] paths )
    {
      var files = Array.ConvertAll( paths, x => new Entry { path = x, sha256 = new string( '0', 64 ), size = 1 } );
      return new Catalog { schema = 1, sequence = 1, channel = channel, files = files };
    }

    static Entry Describe( string dir, string path )
    {
      return new Entry { path = path, sha256 = Disk.Hash( Path.Combine( dir, path ) ), size = new FileInfo( Path.Combine( dir, path ) ).Length };
    }

    [Fact]
    public void SignedListsAreRefusedUnlessSignedValidAndForTheirChannel()
    {
      var key = Format.PublicKey();
      // The signature covers a one-file catalog, and swapping in a two-file payload keeps that old
      // signature, so Verify must throw.
      var envelope = Disk.Decode<Envelope>( Feed.Sign( List( "game", Exe ) ) );
      envelope.payload = Convert.ToBase64String( Disk.Encode( List( "game", Exe, "pack/root.pak" ) ) );
      Assert.Throws<CryptographicException>( () => Format.Verify( Disk.Encode( envelope ), "game", key ) );
      // A 1024-bit key is refused even though its own signature is valid.
      using ( var small = new RSACryptoServiceProvider( 1024 ) )
        Assert.Throws<CryptographicException>( () => Format.Verify( Feed.Sign( List( "game", Exe ), small.ToXmlString( true ) ), "game", small.ToXmlString( false ) ) );
      // Each list is properly signed yet refused: the launcher channel where game is wanted, a
      // .txt under pack, a path climbing out with .., two paths differing only in case, and a game
      // list without the client exe.
      foreach ( var list in new[] { List( "launcher", "Ixrirel.Patcher.exe" ), List( "game", Exe, "pack/x.txt" ), List( "game", Exe, "../x" ), List( "game", Exe, "pack/a.pak", "PACK/A.pak" ), List( "game", "pack/a.pak" ) } )
        Assert.Throws<InvalidDataException>( () => Format.Verify( Feed.Sign( list ), "game", key ) );
    }

    [Fact]
    public async Task DownloadsResumeRestartAndCheckWhatTheyGet()
    {
      string files = Temp(), feed = Temp(), state = Temp();
      Put( files, "pack/root.pak", "0123456789" );
      Feed.Publish( feed, files, "game", 1 );
      var entry = Describe( files, "pack/root.pak" );
      // Publish stores each file under blobs/ by its sha256, so the address follows from the
      // entry.
      var blob = new Uri( Address, "blobs/" + entry.sha256 );
      var part = Path.Combine( state, "root.part" );
      var served = new HttpMessageInvoker( new Feed( Address, feed ) );
      // A half-written part resumes where it ends.
      var server = new Server( x => served.SendAsync( x, CancellationToken.None ).Result );
      Put( state, "root.part", "01234" );
      // Worked case: the file is 10 bytes and the part holds 5, so Fetch asks for bytes=5- and
      // appends the remaining 5.
      await new Network( server ).Fetch( blob, entry, part, ( a, n ) => { }, CancellationToken.None );
      Assert.Equal( new[] { "bytes=5-" }, server.ranges );
      Assert.Equal( "0123456789", File.ReadAllText( part ) );
      // A resume that the server refuses with 416 starts again from zero.
      server = new Server( x => x.Headers.Range != null ? Status( HttpStatusCode.RequestedRangeNotSatisfiable ) : served.SendAsync( x, CancellationToken.None ).Result );
      Put( state, "root.part", "01234" );
      await new Network( server ).Fetch( blob, entry, part, ( a, n ) => { }, CancellationToken.None );
      Assert.Equal( new[] { "bytes=5-", "" }, server.ranges );
      Assert.Equal( "0123456789", File.ReadAllText( part ) );
      // Bytes that do not match the list's sha256 are deleted, and the download fails.
      File.Delete( part );
      // The blob keeps its name but gets other bytes, so the downloaded hash differs from the
      // entry's sha256.
      File.WriteAllText( Path.Combine( feed, "blobs", entry.sha256 ), "9876543210" );
      await Assert.ThrowsAsync<InvalidDataException>( () => new Network( new Feed( Address, feed ) ).Fetch( blob, entry, part, ( a, n ) => { }, CancellationToken.None ) );
      Assert.False( File.Exists( part ) );
    }

    [Fact]
    public async Task SmallAnswersAreLimitedRetriedAndSecure()
    {
      string files = Temp(), feed = Temp();
      Put( files, "pack/root.pak", "0123456789" );
      Feed.Publish( feed, files, "game", 1 );
      // The signed manifest is larger than the 10-byte limit.
      await Assert.ThrowsAsync<InvalidDataException>( () => new Network( new Feed( Address, feed ) ).Small( new Uri( Address, "game/manifest.json" ), 10, CancellationToken.None ) );
      var server = new Server( x => Status( HttpStatusCode.InternalServerError ) );
      // A server that always answers 500 gets three attempts before HttpRequestException.
      await Assert.ThrowsAsync<HttpRequestException>( () => new Network( server ).Small( new Uri( Address, "game/manifest.json" ), 1000, CancellationToken.None ) );
      Assert.Equal( 3, server.ranges.Count );
      // The plain http address is refused before anything is sent, so the count stays at three.
      await Assert.ThrowsAsync<InvalidDataException>( () => new Network( server ).Small( new Uri( "http://localhost/feed/game/manifest.json" ), 1000, CancellationToken.None ) );
      Assert.Equal( 3, server.ranges.Count );
    }

    // Lays out an install interrupted after both of its changes started: the client exe replaced,
    // with its backup, and pack/new.pak added where there was none.
    static Engine Interrupted( string game, string state, string id )
    {
      Put( game, Exe, "new client" );
      Put( game, "pack/new.pak", "new pack" );
      Put( state, "backups/" + id + "/0.bak", "old client" );
      // The client change records its backup's hash as previous, while the pack change leaves
      // previous unset; started = 2 marks both as begun.
      var changes = new[] { new Change { target = Describe( game, Exe ), previous = Disk.Hash( Path.Combine( state, "backups", id, "0.bak" ) ) }, new Change { target = Describe( game, "pack/new.pak" ) } };
      File.WriteAllBytes( Path.Combine( state, "journal.json" ), Disk.Encode( new Journal { id = id, changes = changes, started = 2 } ) );
      return Game( Temp(), game, state, null );
    }

    [Fact]
    public void RecoverUndoesAnInterruptedInstall()
    {
      string game = Temp(), state = Temp(), id = Guid.NewGuid().ToString( "N" );
      // Recover puts the backup's text back into the exe, deletes the added pack and removes the
      // journal.
      Interrupted( game, state, id ).Recover();
      Assert.Equal( "old client", Text( game, Exe ) );
      Assert.False( File.Exists( Path.Combine( game, "pack/new.pak" ) ) );
      Assert.False( File.Exists( Path.Combine( state, "journal.json" ) ) );
      // A target that a third party changed is not overwritten.
      var engine = Interrupted( game = Temp(), state = Temp(), id );
      // The exe no longer hashes to its recorded target.
      Put( game, Exe, "someone else's client" );
      Assert.Throws<IOException>( () => engine.Recover() );
      // A journal of an install that completed is only deleted.
      engine = Interrupted( game = Temp(), state = Temp(), id );
      // A receipt carrying the journal's id marks the install as done, so the new client stays.
      File.WriteAllBytes( Path.Combine( state, "installed.json" ), Disk.Encode( new Receipt { id = id } ) );
      engine.Recover();
      Assert.Equal( "new client", Text( game, Exe ) );
      Assert.False( File.Exists( Path.Combine( state, "journal.json" ) ) );
    }

    [Fact]
    public void PathsAreRefusedAndTheGameFolderComesFromTheArgument()
    {
      var root = Temp();
      // Each is refused: a parent step, an empty segment, a trailing dot, the reserved Windows
      // name CON and a backslash separator.
      foreach ( var path in new[] { "..", "pack//a.pak", "a.", "CON", "pack\\a.pak" } )
        Assert.Throws<InvalidDataException>( () => Disk.Safe( root, path ) );
      // The --game value is normalised, so root followed by . gives root; with no --game argument
      // UiGameFolder throws.
      Assert.Equal( root, Layout.UiGameFolder( new[] { "--game", Path.Combine( root, "." ) } ) );
      Assert.Throws<InvalidDataException>( () => Layout.UiGameFolder( new string[ 0 ] ) );
    }

    [Fact]
    public void OneUpdateAtATime()
    {
      var engine = Game( Temp(), Temp(), Temp(), null );
      using ( engine.Lock() )
        Assert.Throws<IOException>( () => engine.Lock() );
    }
  }
}
