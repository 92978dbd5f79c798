// 文件说明：
// 这个类承接 ED2K Hash Tool 的单文件 MD4 计算，以及 ED2K 链接的生成。
//
// 为什么单独抽出来：
// 1. 窗口层只需要最终拿到一条 `ed2k://|file|...`，不应该自己管理 buffer、分块逻辑和 UI 回调。
// 2. ED2K 的 9500KB 分块 MD4 规则需要集中维护，后面如果继续优化性能，
//    这里仍然是最清楚的协议边界。
//
// 调用方式：
// - 当前单文件计算统一调用 `ComputeLinkAsync(...)`；
// - 调用方系统的队列调度由外层 `CalculationBatchQueueRunner` 负责，不依赖这个类持有并发状态；
// - 传入进度回调后，窗口层可以把计算进度和总运行态一起刷新。
using System.Buffers;
using System.IO;
using HashLib4CSharp.Base;
using HashLib4CSharp.Interfaces;
using Microsoft.Win32.SafeHandles;

namespace ED2K_Hash_Tool.Features.Core;

/// <summary>
/// ed2k 蓝色计算器。
/// 它承接当前唯一的哈希实现，并在内部把读取和并行度按文件大小与硬件环境拆分。
/// </summary>
/// <remarks>
/// 小于 1GB 的文件走顺序读取的串行计算路径；
/// 达到 1GB 的文件按 9500KB 分块并行计算，再按原始顺序合并。
///
/// 这里仍然是计算热路径，任何新开销都应优先评估是否会影响：
/// - 读盘吞吐；
/// - UI 进度采样是否会反过来拖慢计算。</remarks>
public sealed class Ed2kBlueHasher {
    // 中文注释：
    // ED2K 协议的基础块大小，固定 9500KB。
    // 这个常量不能直接调小到普通 I/O 推荐值，因为它同时是 ED2K 归一化分块边界。
    // 如果以后要优化读盘，只能在“读取粒度”上做优化，不能改这里的协议块大小。
    private const int ChunkSize = 9500 * 1024;
    /// <summary>
    /// Only files of at least 1 GiB (1,073,741,824 bytes, about 111 protocol chunks) can take the
    /// parallel chunk path. The same bound also selects the larger read block and stream buffer
    /// sizes.
    /// </summary>
    private const long ParallelChunkHashThresholdBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// These are read sizes for the serial path. They only change how many bytes each ReadAsync
    /// asks for, never where a chunk ends, so the hash is the same whichever size GetReadBlockSize
    /// picks.
    /// </summary>
    private const int DefaultReadBlockSize = 1024 * 1024;
    private const int LargeReadBlockSize = 4 * 1024 * 1024;
    private const int MediumReadBlockSize = 256 * 1024;
    private const int SmallReadBlockSize = 64 * 1024;
    /// <summary>
    /// FileStream buffer sizes, chosen by GetFileStreamBufferSize with the same 1 GiB bound.
    /// </summary>
    private const int FileStreamBufferSize = 16 * 1024;
    private const int LargeFileStreamBufferSize = 256 * 1024;
    /// <summary>
    /// Progress is reported once either the byte step or the time step has passed since the last
    /// report. High performance mode uses the wider 16 MiB / 300 ms steps, so it reports less
    /// often.
    /// </summary>
    private const int NormalProgressBytesStep = 4 * 1024 * 1024;
    private const int NormalProgressTimeStepMs = 120;
    private const int HighProgressBytesStep = 16 * 1024 * 1024;
    private const int HighProgressTimeStepMs = 300;

    /// <summary>
    /// 计算单个文件的 ed2k 链接。
    /// </summary>
    /// <param name="filePath">文件路径。</param>
    /// <param name="pauseGate">暂停闸门。读取文件、进入下一批目标前等待该闸门恢复。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <param name="progressChanged">进度变化时回调已处理字节数和文件总字节数。</param>
    /// <param name="highPerformanceMode">高性能模式标记，影响大文件分块并行度和进度上报节奏。</param>
    /// <param name="largeFileParallelismHint">
    /// 当前批次实际并行度的提示值。
    /// 仅在按处理器数推算出的分块并行度不足 2 时，作为大文件分块并行度使用；
    /// 内部仍然不会绕过“单个文件内部分块顺序合并”的约束。
    /// 当前批次没有更细的文件级并行数可用时传 0，由底层按环境自行决定。
    /// </param>
    /// <param name="largeFileChunkParallelismOverride">大于 0 时直接指定大文件分块并行度。</param>
    /// <returns>按 ed2k 规则归一化后的链接字符串。</returns>
    /// <remarks>
    /// 达到并行阈值的大文件：
    /// 1. 按 9500KB 分块，由多个 worker 并行读取和计算每块 MD4；
    /// 2. 最后按原始顺序重新组合成完整 ED2K 结果。
    ///
    /// 这里的关键约束不是“先算谁”，而是各块 MD4 必须按原始顺序合并。
    /// </remarks>
    public async Task<string> ComputeLinkAsync(
        string filePath,
        Func<CancellationToken, Task> pauseGate,
        CancellationToken cancellationToken,
        Action<long, long>? progressChanged,
        bool highPerformanceMode,
        int largeFileParallelismHint,
        int largeFileChunkParallelismOverride) {
        // The length is read once. It is used both to choose the path and as the size written into
        // the link.
        var fileInfo = new FileInfo(filePath);
        var fileLength = fileInfo.Length;
        // Only the serial path uses the read block size; the parallel path always reads whole
        // chunks.
        var readBlockSize = GetReadBlockSize(fileLength);
        // Parallelism is 1 for every file under 1 GiB, so those files always take the serial path.
        var chunkHashParallelism = GetChunkHashParallelism(
            fileLength,
            highPerformanceMode,
            largeFileParallelismHint,
            largeFileChunkParallelismOverride);
        // For the same bytes, both paths build the same link. The parallel one only reads chunks
        // out of order and merges their hashes by index.
        if (chunkHashParallelism > 1) {
            return await ComputeLinkParallelAsync(
                fileInfo,
                fileLength,
                pauseGate,
                cancellationToken,
                progressChanged,
                highPerformanceMode,
                chunkHashParallelism).ConfigureAwait(false);
        }

        return await ComputeLinkSerialAsync(
            fileInfo,
            fileLength,
            pauseGate,
            cancellationToken,
            progressChanged,
            highPerformanceMode,
            readBlockSize).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the file once. Each 9500KB chunk is hashed as it fills, and finished chunk hashes
    /// are fed into a second MD4, so only one chunk's hasher is open at a time.
    /// </summary>
    private static async Task<string> ComputeLinkSerialAsync(
        FileInfo fileInfo,
        long fileLength,
        Func<CancellationToken, Task> pauseGate,
        CancellationToken cancellationToken,
        Action<long, long>? progressChanged,
        bool highPerformanceMode,
        int readBlockSize) {
        // 中文注释：
        // 这个方法是单文件计算的“协议正确性基线实现”。
        // 哪怕未来多文件批次的外层单文件队列方式再改，最终结果仍应和这里完全一致：
        // - 数据先按 9500KB 分块；
        // - 每块单独算 MD4；
        // - 只有一块时直接输出那块的 MD4；
        // - 多块时再用“各块 MD4 字节拼接后的 MD4”作为最终值。
        var processed = 0L;
        // The first report comes once 4 MiB (16 MiB in high mode) has been read, or once 120 ms
        // (300 ms) has passed since the method started.
        var lastProgressBytes = 0L;
        var lastProgressTick = Environment.TickCount64;
        var progressBytesStep = highPerformanceMode ? HighProgressBytesStep : NormalProgressBytesStep;
        var progressTimeStepMs = highPerformanceMode ? HighProgressTimeStepMs : NormalProgressTimeStepMs;
        // firstChunkHash holds the first chunk's result. At the end, hasMultipleChunks decides
        // whether the merged hash or that single hash becomes the answer.
        byte[]? firstChunkHash = null;
        var hasAnyChunk = false;
        var hasMultipleChunks = false;
        IHash mergedChunkHasher = HashFactory.Crypto.CreateMD4();
        mergedChunkHasher.Initialize();
        // ArrayPool may return a larger array than requested. Reads below are bounded by
        // buffer.Length and by the bytes left in the chunk, so chunk boundaries still hold.
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Min(readBlockSize, ChunkSize));
        try {
            // The stream is declared inside the try, so it is disposed before the finally returns
            // the buffer to the pool.
            await using var stream = fileInfo.Open(new FileStreamOptions {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                BufferSize = GetFileStreamBufferSize(fileLength)
            });

            while (true) {
                // The pause gate is awaited before each chunk and again before every read, so a
                // pause takes effect within one read block.
                await pauseGate(cancellationToken).ConfigureAwait(false);
                var chunkHasher = HashFactory.Crypto.CreateMD4();
                chunkHasher.Initialize();

                var currentChunkSize = 0;
                // Fills one protocol chunk. The loop stops when exactly ChunkSize bytes have been
                // hashed or at end of file.
                while (currentChunkSize < ChunkSize) {
                    await pauseGate(cancellationToken).ConfigureAwait(false);

                    // The requested length never exceeds the bytes left in the current chunk. For
                    // example, with a 1 MiB buffer, after 9 full reads (9,437,184 bytes) the tenth
                    // asks for only 290,816 bytes, which closes the 9,728,000-byte chunk.
                    var readLength = await stream.ReadAsync(
                            buffer.AsMemory(0, Math.Min(buffer.Length, ChunkSize - currentChunkSize)),
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A zero-length read means end of file. A partly filled chunk is still hashed
                    // after the loop as the short last chunk.
                    if (readLength == 0) {
                        break;
                    }

                    chunkHasher.TransformBytes(buffer, 0, readLength);
                    currentChunkSize += readLength;
                    processed += readLength;

                    var nowTick = Environment.TickCount64;
                    // A report is made when either threshold is crossed; both do not have to be
                    // met.
                    if (processed - lastProgressBytes >= progressBytesStep ||
                        nowTick - lastProgressTick >= progressTimeStepMs) {
                        progressChanged?.Invoke(processed, fileLength);
                        lastProgressBytes = processed;
                        lastProgressTick = nowTick;
                    }
                }

                // An empty chunk means end of file fell exactly on a chunk boundary, or the file
                // is empty. No hash of empty data is added, so a file of exactly 9,728,000 bytes
                // gives one chunk and its plain MD4.
                if (currentChunkSize == 0) {
                    break;
                }

                var chunkHash = chunkHasher.TransformFinal().GetBytes();
                // 中文注释：
                // 第一块先只缓存下来，不立刻拼接。
                // 只有真的出现第二块时，才把第一块补进最终拼接流里。
                // 这样能保证“单块文件”结果仍然等于块内 MD4。
                if (!hasAnyChunk) {
                    firstChunkHash = chunkHash;
                    hasAnyChunk = true;
                    continue;
                }

                // When the second chunk arrives, the cached first hash is fed in ahead of it, so
                // the merged input keeps the original chunk order.
                if (!hasMultipleChunks) {
                    hasMultipleChunks = true;
                    mergedChunkHasher.TransformBytes(firstChunkHash!, 0, firstChunkHash!.Length);
                }

                mergedChunkHasher.TransformBytes(chunkHash, 0, chunkHash.Length);
            }

            // A zero-byte file reads nothing, so the result is the MD4 of empty input.
            if (!hasAnyChunk) {
                firstChunkHash = ComputeMd4Hash([], 0);
            }

            // Convert.ToHexString turns the 16-byte MD4 into 32 uppercase hex characters.
            var finalHashHex = Convert.ToHexString(
                hasMultipleChunks ? mergedChunkHasher.TransformFinal().GetBytes() : firstChunkHash!);

            return BuildEd2kLink(fileInfo.Name, fileLength, finalHashHex);
        }
        finally {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Workers claim chunk indexes from a shared counter, read and hash each whole chunk into its
    /// slot of chunkHashes, and the slots are merged in index order once every worker has finished.
    /// </summary>
    private static async Task<string> ComputeLinkParallelAsync(
        FileInfo fileInfo,
        long fileLength,
        Func<CancellationToken, Task> pauseGate,
        CancellationToken cancellationToken,
        Action<long, long>? progressChanged,
        bool highPerformanceMode,
        int chunkHashParallelism) {
        var processed = 0L;
        var lastProgressBytes = 0L;
        var lastProgressTick = Environment.TickCount64;
        var progressBytesStep = highPerformanceMode ? HighProgressBytesStep : NormalProgressBytesStep;
        var progressTimeStepMs = highPerformanceMode ? HighProgressTimeStepMs : NormalProgressTimeStepMs;
        // The division rounds up. A 1 GiB file gives (1,073,741,824 + 9,727,999) / 9,728,000 = 111
        // chunks, and the last one holds 3,661,824 bytes.
        var chunkCount = (fileLength + ChunkSize - 1L) / ChunkSize;
        // Only a zero length gives zero chunks; it returns the MD4 of empty input, like the serial
        // path.
        if (chunkCount <= 0) {
            var emptyHashBytes = ComputeMd4Hash([], 0);
            return BuildEd2kLink(fileInfo.Name, fileLength, Convert.ToHexString(emptyHashBytes));
        }

        // checked throws OverflowException rather than wrapping if the chunk count does not fit in
        // an int.
        var chunkCountInt = checked((int)chunkCount);
        var chunkHashes = new byte[chunkCountInt][];
        // No more workers are started than there are chunks.
        var activeWorkerCount = Math.Min(chunkHashParallelism, chunkCountInt);
        // The counter starts at -1, so the first Interlocked.Increment hands out index 0, and each
        // index goes to exactly one worker.
        var nextChunkIndex = -1;
        var progressSync = new object();
        // All workers share one handle. RandomAccess.ReadAsync takes an explicit offset, so
        // workers do not share a file position.
        using var handle = File.OpenHandle(
            fileInfo.FullName,
            mode: FileMode.Open,
            access: FileAccess.Read,
            share: FileShare.Read,
            options: FileOptions.RandomAccess | FileOptions.Asynchronous);

        var workers = Enumerable.Range(0, activeWorkerCount)
            .Select(_ => Task.Run(async () => {
                while (true) {
                cancellationToken.ThrowIfCancellationRequested();
                await pauseGate(cancellationToken).ConfigureAwait(false);

                var chunkIndex = Interlocked.Increment(ref nextChunkIndex);
                // An index past the last chunk means every chunk has been claimed, so this worker
                // ends.
                if (chunkIndex >= chunkCountInt) {
                    break;
                }

                // The multiplication is done in long because offsets pass int.MaxValue from chunk
                // 221 on (221 × 9,728,000 = 2,149,888,000).
                var chunkOffset = chunkIndex * (long)ChunkSize;
                // Every chunk is ChunkSize bytes except the last, which takes whatever remains of
                // the file.
                var chunkLength = (int)Math.Min(ChunkSize, fileLength - chunkOffset);
                // Each active worker holds a whole chunk in memory, so 8 workers hold at least
                // 77.8 MB at once.
                var chunkBuffer = ArrayPool<byte>.Shared.Rent(chunkLength);
                try {
                    var totalRead = 0;
                        // A read may return fewer bytes than asked, so reads repeat at the
                        // advancing offset until the chunk is full.
                        while (totalRead < chunkLength) {
                            await pauseGate(cancellationToken).ConfigureAwait(false);

                            var readLength = await RandomAccess.ReadAsync(
                                    handle,
                                    chunkBuffer.AsMemory(totalRead, chunkLength - totalRead),
                                    chunkOffset + totalRead,
                                cancellationToken).ConfigureAwait(false);
                        // A zero read before the chunk is full means the file is shorter than the
                        // length read at the start.
                        if (readLength == 0) {
                            throw new EndOfStreamException($"Unexpected end of file while reading chunk {chunkIndex}.");
                        }

                        totalRead += readLength;
                    }

                    // Only chunkLength bytes are hashed, because the rented buffer can be longer
                    // than the chunk. Each worker writes only its own slot, so chunkHashes needs
                    // no lock.
                    chunkHashes[chunkIndex] = ComputeMd4Hash(chunkBuffer, chunkLength);
                    // Interlocked.Add returns the running total including this chunk, so progress
                    // here moves in whole-chunk steps.
                    var currentProcessed = Interlocked.Add(ref processed, chunkLength);
                    TryReportParallelProgress(
                        progressChanged,
                        currentProcessed,
                        fileLength,
                        progressBytesStep,
                        progressTimeStepMs,
                        ref lastProgressBytes,
                        ref lastProgressTick,
                        progressSync);
                }
                finally {
                    ArrayPool<byte>.Shared.Return(chunkBuffer);
                    }
                }
            }, cancellationToken))
            .ToArray();

        // WhenAll waits for every worker even when one faults, so the shared handle is not
        // disposed while a read is still running. Any fault or cancellation surfaces here.
        await Task.WhenAll(workers).ConfigureAwait(false);

        // A final report at full length is always made, because throttling may have skipped the
        // last chunk's report.
        progressChanged?.Invoke(fileLength, fileLength);

        var firstChunkHash = chunkHashes[0];
        var hasMultipleChunks = chunkCountInt > 1;
        if (firstChunkHash is null) {
            throw new InvalidOperationException("ED2K chunk state is invalid.");
        }

        // Same rule as the serial path: one chunk gives its own MD4, and more chunks give the MD4
        // of all chunk hashes joined in order.
        var finalHashBytes = hasMultipleChunks
            ? MergeChunkHashes(chunkHashes, firstChunkHash)
            : firstChunkHash;

        return BuildEd2kLink(fileInfo.Name, fileLength, Convert.ToHexString(finalHashBytes));
    }

    /// <summary>
    /// Chunk hashes go in by index, so the result does not depend on which worker finished first.
    /// An empty slot throws instead of being skipped.
    /// </summary>
    private static byte[] MergeChunkHashes(byte[][] chunkHashes, byte[] firstChunkHash) {
        IHash mergedChunkHasher = HashFactory.Crypto.CreateMD4();
        mergedChunkHasher.Initialize();
        mergedChunkHasher.TransformBytes(firstChunkHash, 0, firstChunkHash.Length);

        for (var chunkIndex = 1; chunkIndex < chunkHashes.Length; chunkIndex++) {
            var chunkHash = chunkHashes[chunkIndex] ?? throw new InvalidOperationException("ED2K chunk state is invalid.");
            mergedChunkHasher.TransformBytes(chunkHash, 0, chunkHash.Length);
        }

        return mergedChunkHasher.TransformFinal().GetBytes();
    }

    /// <summary>
    /// 大文件并发模式下，多个 worker 会同时推进，已处理字节数由原子累加得到。
    /// 这里只做节流上报，并用锁保护上次上报的位置和时间。
    /// </summary>
    private static void TryReportParallelProgress(
        Action<long, long>? progressChanged,
        long processed,
        long totalLength,
        int progressBytesStep,
        int progressTimeStepMs,
        ref long lastProgressBytes,
        ref long lastProgressTick,
        object sync) {
        // With no callback there is nothing to report, so the lock is skipped.
        if (progressChanged is null) {
            return;
        }

        // The lock keeps the check and the update of the last position and time together, so two
        // workers cannot both report for the same step.
        lock (sync) {
            var nowTick = Environment.TickCount64;
            // The report is skipped only when both the byte step and the time step are still
            // short.
            if (processed - lastProgressBytes < progressBytesStep &&
                nowTick - lastProgressTick < progressTimeStepMs) {
                return;
            }

            progressChanged(processed, totalLength);
            lastProgressBytes = processed;
            lastProgressTick = nowTick;
        }
    }

    /// <summary>
    /// Hashes only the first length bytes, which matters for pooled buffers longer than their data.
    /// </summary>
    private static byte[] ComputeMd4Hash(byte[] buffer, int length) {
        IHash hasher = HashFactory.Crypto.CreateMD4();
        hasher.Initialize();
        hasher.TransformBytes(buffer, 0, length);
        return hasher.TransformFinal().GetBytes();
    }

    private static int GetChunkHashParallelism(
        long fileLength,
        bool highPerformanceMode,
        int largeFileParallelismHint,
        int largeFileChunkParallelismOverride) {
        // Below 1 GiB the result is always 1, and the override and hint are ignored.
        if (fileLength < ParallelChunkHashThresholdBytes) {
            return 1;
        }

        // A positive override wins and is clamped to 1..64.
        if (largeFileChunkParallelismOverride > 0) {
            return Math.Clamp(largeFileChunkParallelismOverride, 1, 64);
        }

        var processorCount = Math.Max(1, Environment.ProcessorCount);
        // For example, 8 logical processors give 2 workers in normal mode (8 / 4) and 4 in high
        // performance mode (8 / 2). Normal mode never goes above 4.
        var resolvedParallelism = highPerformanceMode
            ? Math.Max(1, processorCount / 2)
            : Math.Min(Math.Max(1, processorCount / 4), 4);

        if (resolvedParallelism > 1) {
            return Math.Clamp(resolvedParallelism, 1, 64);
        }

        // The hint is reached only when the processor-based value is 1, for example with 4
        // processors in normal mode. A positive hint then decides; otherwise the file is hashed
        // serially.
        if (largeFileParallelismHint > 0) {
            return Math.Clamp(largeFileParallelismHint, 1, 64);
        }

        return 1;
    }

    private static int GetReadBlockSize(long fileLength) {
        // Files up to 256 KiB use 64 KiB reads and files up to 16 MiB use 256 KiB. Files of 1 GiB
        // and above use 4 MiB, and the rest use 1 MiB.
        if (fileLength <= MediumReadBlockSize) {
            return SmallReadBlockSize;
        }

        if (fileLength <= 16 * 1024 * 1024) {
            return MediumReadBlockSize;
        }

        if (fileLength >= ParallelChunkHashThresholdBytes) {
            return LargeReadBlockSize;
        }

        return DefaultReadBlockSize;
    }

    private static int GetFileStreamBufferSize(long fileLength) {
        if (fileLength < ParallelChunkHashThresholdBytes) {
            return FileStreamBufferSize;
        }

        return LargeFileStreamBufferSize;
    }

    /// <summary>
    /// 组装最终 ed2k 链接。
    /// 文件名里的 `|` 会转成 `_`，避免破坏链接结构。
    /// </summary>
    private static string BuildEd2kLink(string fileName, long fileLength, string hashHex) {
        // 中文注释：
        // 这里只负责把修正后的“合并 MD4”包成标准 ed2k 链接。
        // 如果以后要优化读盘或内存复用，不要改这里的链接组装语义。
        var safeFileName = fileName.Replace('|', '_');
        // The extra 128 characters leave room for the fixed text, a long length and the
        // 32-character hash.
        var builder = new System.Text.StringBuilder(128 + safeFileName.Length);
        builder.Append("ed2k://|file|");
        builder.Append(safeFileName);
        builder.Append('|');
        builder.Append(fileLength);
        builder.Append('|');
        builder.Append(hashHex);
        builder.Append("|/");
        return builder.ToString();
    }
}
