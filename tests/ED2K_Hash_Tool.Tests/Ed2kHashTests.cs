/*
 * Checks the ED2K links produced by the hasher for a small file, an empty file, a file spanning
 * several chunks and a 1 GiB file. The 1 GiB case is hashed both serially and with chunk
 * parallelism. It also checks that a pipe in the file name becomes an underscore. Every test
 * compares the full link string, so the name, size and hash fields are all checked together.
 */
namespace ED2K_Hash_Tool.Tests;

// Expected hashes were computed outside this code: RFC 1320 vectors and `openssl dgst -md4`
// (legacy provider) over the same bytes, per 9,728,000-byte chunk and over the joined chunk hashes.
public class Ed2kHashTests : TempFolder
{
    /// <summary>
    /// ED2K splits files into 9,728,000-byte chunks.
    /// </summary>
    private const int ChunkSize = 9_728_000;

    [Fact]
    public async Task SmallFile_GivesLinkWithUpperCaseMd4()
    {
        var path = MakeFile("abc.txt", "abc"u8.ToArray());
        Assert.Equal("ed2k://|file|abc.txt|3|A448017AAF21D8525FC10AE87AA6729D|/", await LinkAsync(path));
    }

    [Fact]
    public async Task MultiChunkFile_GivesMd4OfChunkMd4s()
    {
        // 2 × 9,728,000 + 1,000 = 19,457,000 bytes: two full chunks and a 1,000-byte tail.
        var data = new byte[2 * ChunkSize + 1000];
        for (var i = 0; i < data.Length; i++)
        {
            // 9,728,000 is not a multiple of 251, so each chunk starts at a different point in the
            // pattern and no two chunks are alike.
            data[i] = (byte)(i % 251);
        }

        var path = MakeFile("multi.bin", data);
        Assert.Equal("ed2k://|file|multi.bin|19457000|217097957D03B28E9DC43C44D833CA22|/", await LinkAsync(path));
    }

    [Fact]
    public async Task EmptyFile_GivesMd4OfNothing()
    {
        var path = MakeFile("empty.dat");
        Assert.Equal("ed2k://|file|empty.dat|0|31D6CFE0D16AE931B73C59D7E0C089C0|/", await LinkAsync(path));
    }

    [Fact]
    public async Task PipeInName_BecomesUnderscore()
    {
        // A pipe would split the link's fields, so it is written as "_". The hash still comes from
        // the unchanged bytes.
        var path = MakeFile("a|b.txt", "abc"u8.ToArray());
        Assert.Equal("ed2k://|file|a_b.txt|3|A448017AAF21D8525FC10AE87AA6729D|/", await LinkAsync(path));
    }

    [Fact]
    public async Task FileOf1GiB_SerialAndChunkParallelPathsAgree()
    {
        var path = MakeFile("big.bin");
        using (var stream = File.OpenWrite(path))
        {
            // SetLength fills the file with 1 GiB of zero bytes without writing them one by one.
            stream.SetLength(1L << 30);
        }

        // 110 zero chunks plus a 3,661,824-byte zero tail.
        const string expected = "ed2k://|file|big.bin|1073741824|87E5D284925636F0F01CFBFDC2BA7DAA|/";
        // Override 1 hashes the chunks serially and override 2 hashes them in parallel, and both
        // must give the same link.
        Assert.Equal(expected, await LinkAsync(path, chunkParallelismOverride: 1));
        Assert.Equal(expected, await LinkAsync(path, chunkParallelismOverride: 2));
    }
}
