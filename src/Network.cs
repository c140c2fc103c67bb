/*
 * Downloads over HTTP GET, with a deadline on each network phase and a bounded number of retries.
 * Send times out while waiting for response headers. Read times out each body read and aborts a
 * stalled read by disposing the response. Small buffers a whole response in memory under a byte
 * limit. Fetch resumes a partial file with a Range request, checks the status, Content-Range and
 * length against the entry, appends to the file and verifies it with Disk.Matches. Both retry I/O,
 * HTTP, data and disposal errors with doubling delays, but not once the caller's token is
 * cancelled.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrirel
{
  // Active timeouts, not merely idle stalls: every network phase can be cancelled.
  public sealed class Network : IDisposable
  {
    private readonly HttpClient client;
    private readonly TimeSpan timeout;

    /// <summary>
    /// The seconds value applies separately to each Send and to each Read. The default handler
    /// follows no redirects, decompresses nothing and keeps no cookies.
    /// </summary>
    public Network( HttpMessageHandler handler = null, int seconds = 25 )
    {
      // This is a process-wide setting, so it affects every ServicePointManager-based connection
      // in the process.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      if ( handler == null )
      {
        var x = new HttpClientHandler();
        x.AllowAutoRedirect = false;
        x.AutomaticDecompression = DecompressionMethods.None;
        x.UseCookies = false;
        handler = x;
      }
      client = new HttpClient( handler );
      // The client timeout is infinite because the linked-token deadlines in Send and Read replace
      // it.
      client.Timeout = Timeout.InfiniteTimeSpan;
      timeout = TimeSpan.FromSeconds( seconds );
      client.DefaultRequestHeaders.UserAgent.ParseAdd( "QuavaVel/1.0" );
    }

    public void Dispose()
    {
      client.Dispose();
    }

    async Task<HttpResponseMessage> Send( Uri uri, long offset, CancellationToken token )
    {
      Config.SecureUrl( uri.AbsoluteUri );
      using ( var request = new HttpRequestMessage( HttpMethod.Get, uri ) )
      using ( var clock = CancellationTokenSource.CreateLinkedTokenSource( token ) )
      {
        // A positive offset sends an open-ended range (bytes=offset-) to resume a download.
        if ( offset > 0 )
          request.Headers.Range = new RangeHeaderValue( offset, null );
        request.Headers.CacheControl = new CacheControlHeaderValue() { NoCache = true };
        clock.CancelAfter( timeout );
        // ResponseHeadersRead makes this deadline cover only the wait for headers. A timeout
        // becomes an IOException so Retryable accepts it, while the caller's own cancellation
        // propagates unchanged.
        try { return await client.SendAsync( request, HttpCompletionOption.ResponseHeadersRead, clock.Token ).ConfigureAwait( false ); }
        catch ( OperationCanceledException ) when ( !token.IsCancellationRequested ) { throw new IOException( "Serverul nu a răspuns la timp." ); }
      }
    }

    async Task<int> Read( Stream stream, HttpResponseMessage response, byte[] buf, CancellationToken token )
    {
      using ( var clock = CancellationTokenSource.CreateLinkedTokenSource( token ) )
      {
        clock.CancelAfter( timeout );
        // A stream may ignore the token, so disposing the response is what ends a read that has
        // stalled.
        using ( clock.Token.Register( response.Dispose ) ) // disposing aborts a stalled read
        {
          try { return await stream.ReadAsync( buf, 0, buf.Length, clock.Token ).ConfigureAwait( false ); }
          catch ( Exception ) when ( clock.IsCancellationRequested )
          {
            // If the caller cancelled, the cancellation propagates; otherwise the deadline fired
            // and the read counts as an I/O failure.
            token.ThrowIfCancellationRequested();
            throw new IOException( "Descărcarea a expirat." );
          }
        }
      }
    }

    public async Task<byte[]> Small( Uri uri, int limit, CancellationToken token )
    {
      for ( int attempt = 0; ; attempt++ )
      {
        try
        {
          using ( var response = await Send( uri, 0, token ).ConfigureAwait( false ) )
          {
            if ( response.StatusCode != HttpStatusCode.OK ) throw new HttpRequestException( "HTTP " + (int) response.StatusCode + " • " + uri.Host );
            // A missing Content-Length compares false here, so the streamed check below still
            // enforces the limit.
            if ( response.Content.Headers.ContentLength > limit ) throw new InvalidDataException( "Răspuns prea mare." );
            using ( var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait( false ) )
            using ( var result = new MemoryStream() )
            {
              var buf = new byte[ 16 << 10 ];
              for ( int count; ( count = await Read( stream, response, buf, token ).ConfigureAwait( false ) ) > 0; )
              {
                // With limit 100 and 90 bytes already buffered, a 16-byte read gives 106 > 100 and
                // throws.
                if ( result.Length + count > limit ) throw new InvalidDataException( "Răspuns prea mare." );
                result.Write( buf, 0, count );
              }
              return result.ToArray();
            }
          }
        } catch ( Exception e ) when ( attempt < 2 && Retryable( e ) && !token.IsCancellationRequested ) { await Task.Delay( 500 << attempt, token ).ConfigureAwait( false ); }
      }
    }

    static bool Retryable( Exception e )
    {
      return e is IOException || e is HttpRequestException || e is InvalidDataException || e is ObjectDisposedException;
    }

    /// <summary>
    /// progress receives the total bytes held so far and the bytes just written, with 0 for a plain
    /// status report.
    /// </summary>
    public async Task Fetch( Uri uri, Entry entry, string part, Action<long, int> progress, CancellationToken token )
    {
      for ( int attempt = 0; ; attempt++ )
      {
        token.ThrowIfCancellationRequested();
        try
        {
          long have = File.Exists( part ) ? new FileInfo( part ).Length : 0;
          // An existing part file of the right size and hash is finished without any request.
          if ( have == entry.size && Disk.Matches( part, entry ) ) { progress( have, 0 ); break; }
          // A file of full size with the wrong hash, or a file that is too large, is discarded and
          // downloaded from scratch.
          if ( have >= entry.size ) { if ( File.Exists( part ) ) File.Delete( part ); have = 0; }
          using ( var response = await Send( uri, have, token ).ConfigureAwait( false ) )
          {
            var content = response.Content.Headers;
            // A 206 must continue exactly where the file ends. A 200 carries the whole file, so
            // have resets and the file is recreated rather than appended.
            if ( response.StatusCode == HttpStatusCode.PartialContent )
            {
              var range = content.ContentRange;
              // With size 1000 and have 400, only "bytes 400-999/1000" is accepted.
              if ( range == null || range.Unit != "bytes" || range.From != have || range.To != entry.size - 1 || range.Length != entry.size ) throw new InvalidDataException( "Interval HTTP incorect." );
            }
            else if ( response.StatusCode == HttpStatusCode.OK ) have = 0;
            else
            {
              // A 416 on a partial file deletes it, and the retryable IOException makes the next
              // attempt start from zero.
              if ( response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0 ) { File.Delete( part ); throw new IOException( "Reluare de la început." ); }
              throw new HttpRequestException( "HTTP " + (int) response.StatusCode + " • " + entry.path );
            }
            // Any content encoding is rejected. A stated length must equal the remaining bytes,
            // for example 1000 − 400 = 600.
            if ( content.ContentEncoding.Count != 0 || ( content.ContentLength.HasValue && content.ContentLength != entry.size - have ) ) throw new InvalidDataException( "Dimensiune HTTP invalidă." );
            using ( var src = await response.Content.ReadAsStreamAsync().ConfigureAwait( false ) )
            using ( var dst = new FileStream( part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None ) )
            {
              progress( have, 0 ); var buf = new byte[ 128 << 10 ];
              for ( int count; ( count = await Read( src, response, buf, token ).ConfigureAwait( false ) ) > 0; )
              {
                if ( count > entry.size - have ) throw new InvalidDataException( "Fișier prea mare." );
                dst.Write( buf, 0, count ); have += count; progress( have, count );
              }
              // Flush(true) also flushes to disk, so the length measured on the next attempt
              // reflects the bytes written.
              dst.Flush( true );
            }
          }
          // A body that ended early is retried, and the next attempt resumes from the new file
          // length.
          if ( have != entry.size ) throw new IOException( "Descărcare întreruptă." );
          if ( !Disk.Matches( part, entry ) ) { File.Delete( part ); throw new InvalidDataException( "SHA-256 diferit • " + entry.path ); }
          break;
        } catch ( Exception e ) when ( attempt < 3 && Retryable( e ) && !token.IsCancellationRequested ) { await Task.Delay( 500 << attempt, token ).ConfigureAwait( false ); }
      }
    }
  }
}
