// Stand-in for the update feed server, which is outside this project. Network takes it through its
// handler parameter: it answers GET requests under the feed address from a folder laid out as the
// feed, and Publish lays such a folder out from a folder of files, signing the file list with the
// stand-in publishing key, whose public half is src/PublicKey.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrirel
{
  public sealed class Feed : HttpMessageHandler
  {
    public const string Key = "<RSAKeyValue><Modulus>4UmJ974V/Y9Ozh8C4M8F6M4inlkSMroww2UlekGKhrkyokz9EaAlr956s5yOoixsoeEaL3EFLztvgJOJjikSEjtTKjmskq2PHf4ywFz8JVmXi/82uyvZQj8W2RrrSF0AbGE9munPqgNlKQdHXlZ4wP9XcLnqKMcaYPF/zjviXfICTkAvKXUk0MKhkSqjriazMFRdUH7ET982HEDRmb6frjMuVh0dcxUKeR2LIYpI3NZpMTsxj7qQLI3z+N6zt0jIx+WOuf4MAR5bLg0YGw08GrI2N0CQurhm2EKqlXxwgJ+Z4o3lxWIfChvkCAne0w44lEc9VhMJ4beYN0mkHfdGetWrMRhrP4kAO2gSrucXEtwvwEC2s5cmdGH0V1RrQexcl3NaWV6QmqnJI3TAYBy01Hzcg/GWD0hH4Ms8DRTNqKMUsOhjYiBVd9mEMiQ6HupHwWQJvgu3Q/88p1595jSCJf98UIcwgb2MiEdnlmsrrn/28I6QvrdU11DObnozVR+H</Modulus><Exponent>AQAB</Exponent><P>+AiqLy48mJC2DRou/3F0OyZ5odYcnhiTosV0mzyHMl8LdCjuC4qJ/p2jxb6hJlw/CTsqJY3zdms5KTl3SmrZockSzvjXPfSjuOCO6DfUA3KHyUBzfw3uy+f2o+74MrcYVKB0spmBBY9x2q6LSpo8OOfy5oMQKjLJqRRGc1H0iM5vFGzl1mcpTjlZSRT28eY0CaFRUwLxmS5rUmUw9hn32/kRGxT4UKOwhGY2Q3PyIk4nizdl6zT8dZPhCVncaF71</P><Q>6IXaBVts3DkpTPqNqeJAHe6IPdJtJ4+yx7IRyyKCF8qPVdOqnHVul0qqRwrdj70BJqJkjQvs6yuLaMkoMZa3nOn/Th8d1HYUF40qcyzJ1hfqkvc0zZz3/80MgeXdbU3D6ksIXQsWlP0cHXtFlmqbT/0Nz2y/Dc0+34NJ51DPNfTAI1V2JfcGJlva3p4w+5SZxe1HeIYG8nOXuLtPZHwKKLiriqEgC08bDTpMsLl7OVMupTqIMOMVG8qWl2YjV/8L</Q><DP>m9Qlx5qO63MPTVAD8ux+j6Lui+SO+iyKpJrVVapDbjwUYBhO5eVWKSc0+0l2yTjvSYdoRUvXh7B5qxK1hYV30ZMYQ/xGjmAidEZwwihBBSFxedkKNuqz+ltzsy6xtHsfyBs+9e5HBw1GBJPgYzBfYYkoK/Zvs3NRCu74C/+TWFgJpZV9GKSbaM/S7n1DYFq2ms5E35hb3VcyigOVLSjHdeYW/yK/lzof7i6hLOOtXiwn3+kgGROjAOO1YECant/5</DP><DQ>n8sMr03LG/S0a1Bsdmkjwu4f9sxbcyqPpCi9janjWVI8+rCBuRACtjn7luLirFspJVHIZB3j7SF5psNGuf1npZAxgZBkwZN770t19ry64ESDUghM41iSHdreU46SgwFEOAjkcHykQjNHVQNYKSyOG4Q+L2P+UA/Su2vQKAUiwWO3fxDGJwUB1u6dFQwFgX73xktwKGWC9K93ft5KizWrDZ0LVjOwf9UXNBnyhiiRhC2kCqyU13PXF8g7gUQR2fFN</DQ><InverseQ>COvwtxzqPWwnKjD9Dtqg3m5du5iquYdSWfURLB3Wygrn2sQgCG9jvKHUn521gVYboupWExG7FkHeDtIrj+XwQfgPBe+9VcM5Hbc4RGTo1E/941uIaHfAiqrgVu+2xoZZ7o5IYbasbRYFQ36NHQUFWNIhnmUxju2rxdH1J8Ga5JS+rdi2xUKWIOLAL4f3dZVqkYacEQ7XOUg2u2owPzoupfdF4N+am+I0jIAbMQGgadkJcFJescAeylfehRBLYF+a</InverseQ><D>GgcIeQZNfRdW5+peR0GzsZNLHZc1yoWHR7PCUi8LRYhU6LpTTHt/jyN5cpHGSscuH7+lalC45B2OQsEI1dM54sBW2dyC6wlBLRpmm6HCgcApiYOJO7OTrJskVR3Oi/QurdbIKsMTelVdFRHhtWzxE38Mh5n7Cw4BpqyP8vApNWhVytuQd04w3Ct4RhCyi1auQgmlJD0ZCg9ELZxxer0yron8Mve3JMoMBTUcE1pqE5Vz3ruzfKL1sCgQRTLZeXXfgO+l6AgrsIG8Mp+RVQC1xfEXEH2gZCSiUnzzJ7xSZdDZEWoMCjaCMc+Z5santAC7R8KL6hf/6u0f9orPZrS/5PwsSkrJXGoQvMdClarPvYcLheij8NEfg6nDTdArJeLciZ3cu31QXqqB4P0N0VWc+/RF8TV0Vv/iTZrencWeDpaO6OGzXhbBlIQKaUJp8yspX/6kR2hCh4NBuiLRTZWYwQA+AgqZKxiTFYvvgyz19ZYB5WAJjBcxSv31+FuoROnd</D></RSAKeyValue>";
    private readonly string address, folder;

    public Feed( Uri address, string folder )
    {
      this.address = address.AbsoluteUri;
      this.folder = folder;
    }

    protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken token )
    {
      var uri = request.RequestUri.AbsoluteUri;
      var path = request.Method == HttpMethod.Get && uri.StartsWith( address ) ? Path.Combine( folder, uri.Substring( address.Length ) ) : null;
      var response = new HttpResponseMessage( HttpStatusCode.NotFound ) { RequestMessage = request, Content = new ByteArrayContent( new byte[ 0 ] ) };
      if ( path == null || !File.Exists( path ) ) return Task.FromResult( response );
      var bytes = File.ReadAllBytes( path );
      var range = request.Headers.Range;
      // Only the start of the first range is read: the range end is ignored, and a suffix range,
      // whose From is null, throws here, whereas a server following the HTTP range standard sends
      // just the requested bytes.
      long from = range == null ? 0 : range.Ranges.First().From.Value;
      if ( range != null && from >= bytes.Length )
      {
        response.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
        return Task.FromResult( response );
      }
      response.Content = new ByteArrayContent( bytes, (int) from, bytes.Length - (int) from );
      response.StatusCode = HttpStatusCode.OK;
      if ( range != null )
      {
        response.StatusCode = HttpStatusCode.PartialContent;
        response.Content.Headers.ContentRange = new ContentRangeHeaderValue( from, bytes.Length - 1, bytes.Length );
      }
      return Task.FromResult( response );
    }

    /// <summary>
    /// Copies each file under files to blobs/, named by its sha256, and writes channel/manifest.json listing them.
    /// </summary>
    public static void Publish( string feed, string files, string channel, long sequence, string key = Key )
    {
      var entries = new List<Entry>();
      Directory.CreateDirectory( Path.Combine( feed, "blobs" ) );
      foreach ( var file in Directory.GetFiles( files, "*", SearchOption.AllDirectories ) )
      {
        var entry = new Entry { path = file.Substring( files.Length + 1 ).Replace( Path.DirectorySeparatorChar, '/' ), sha256 = Disk.Hash( file ), size = new FileInfo( file ).Length };
        File.Copy( file, Path.Combine( feed, "blobs", entry.sha256 ), true );
        entries.Add( entry );
      }
      Disk.Atomic( Path.Combine( feed, channel, "manifest.json" ), Sign( new Catalog { schema = 1, sequence = sequence, channel = channel, files = entries.ToArray() }, key ) );
    }

    /// <summary>
    /// The Envelope that Format.Verify reads: the encoded catalog and its RSA/SHA-256 signature.
    /// </summary>
    public static byte[] Sign( Catalog catalog, string key = Key )
    {
      var payload = Disk.Encode( catalog );
      using ( var rsa = new RSACryptoServiceProvider() )
      {
        rsa.FromXmlString( key );
        return Disk.Encode( new Envelope { payload = Convert.ToBase64String( payload ), signature = Convert.ToBase64String( rsa.SignData( payload, "SHA256" ) ) } );
      }
    }
  }
}
