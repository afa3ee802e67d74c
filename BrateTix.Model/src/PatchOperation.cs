namespace BrateTix.Model;

/// <summary>
/// One step of a patch rule, applied in order to the copy of the file being patched.
/// </summary>
public abstract record PatchOperation
{
	/// <summary>
	/// Applies the operation to the stream; throws <see cref="PatchException"/> when it cannot.
	/// </summary>
	public abstract void Execute(Stream stream);

	/// <summary>
	/// Writes <paramref name="length"/> bytes at <paramref name="offset"/>, repeating <paramref name="pattern"/>.
	/// </summary>
	protected static void WriteRepeated(Stream stream, long offset, long length, byte[] pattern)
	{
		var data = new byte[length];
		for (var i = 0; i < data.Length; i++)
		{
			data[i] = pattern[i % pattern.Length];
		}

		stream.Position = offset;
		stream.Write(data, 0, data.Length);
	}
}

/// <summary>
/// Writes <see cref="Length"/> bytes at <see cref="Offset"/>, repeating <see cref="Pattern"/>.
/// </summary>
public sealed record FillOperation(long Offset, int Length, byte[] Pattern) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream) =>
		WriteRepeated(stream, this.Offset, this.Length, this.Pattern);
}

/// <summary>
/// Fills the inclusive range <see cref="StartOffset"/> to <see cref="EndOffset"/>, repeating <see cref="Pattern"/>.
/// </summary>
public sealed record FillRangeOperation(long StartOffset, long EndOffset, byte[] Pattern) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream) =>
		WriteRepeated(stream, this.StartOffset, this.EndOffset - this.StartOffset + 1, this.Pattern);
}

/// <summary>
/// Writes <see cref="Data"/> at <see cref="Offset"/>.
/// </summary>
public sealed record WriteOperation(long Offset, byte[] Data) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		stream.Position = this.Offset;
		stream.Write(this.Data, 0, this.Data.Length);
	}
}

/// <summary>
/// Asserts that the bytes at <see cref="Offset"/> equal <see cref="Expected"/>.
/// </summary>
public sealed record AssertBytesOperation(long Offset, byte[] Expected) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		stream.Position = this.Offset;
		var found = new byte[this.Expected.Length];
		var read = stream.Read(found, 0, found.Length);

		if (read != found.Length || !found.AsSpan().SequenceEqual(this.Expected))
		{
			throw new PatchException(
				$"Bytes at 0x{this.Offset:X} differ: expected {Convert.ToHexString(this.Expected)}, found {Convert.ToHexString(found, 0, read)}");
		}
	}
}

/// <summary>
/// Asserts that the stream's length lies within <see cref="Min"/> and <see cref="Max"/>; a null bound is not checked.
/// </summary>
public sealed record AssertFileSizeOperation(long? Min, long? Max) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		var size = stream.Length;
		if (size < this.Min || size > this.Max)
		{
			throw new PatchException($"File size {size} is outside {this.Min?.ToString() ?? "-"}..{this.Max?.ToString() ?? "-"}");
		}
	}
}

/// <summary>
/// Replaces the first occurrence (or all occurrences when <see cref="ReplaceAll"/> is set) of a byte pattern with a new byte pattern within an optional range.
/// </summary>
public sealed record ReplaceByValueOperation(
	byte[] OldBytes,
	byte[] NewBytes,
	bool ReplaceAll = false,
	long? RangeStart = null,
	long? RangeEnd = null) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		var start = this.RangeStart ?? 0;
		var end = this.RangeEnd ?? stream.Length;
		var oldLength = this.OldBytes.Length;

		stream.Position = start;
		// RangeEnd is exclusive here, unlike SourceEnd in CopyBlockOperation.
		var buffer = new byte[end - start];
		var read = stream.Read(buffer, 0, buffer.Length);

		var replacements = 0;
		for (var i = 0; i <= read - oldLength; i++)
		{
			if (buffer.AsSpan(i, oldLength).SequenceEqual(this.OldBytes))
			{
				this.NewBytes.CopyTo(buffer, i);
				replacements++;
				// Skips past the matched bytes so matches never overlap; with the loop's
				// increment, the next check starts at i + oldLength. For example, pattern AA in
				// AAAA matches at 0 and 2.
				i += oldLength - 1;

				if (!this.ReplaceAll)
				{
					break;
				}
			}
		}

		// Throws before any write, so the stream is left unchanged when the pattern is absent.
		if (replacements == 0)
		{
			throw new PatchException("Pattern " + Convert.ToHexString(this.OldBytes) + " not found");
		}

		// Read advanced the position, so rewind before writing the whole range back, including
		// unchanged bytes.
		stream.Position = start;
		stream.Write(buffer, 0, read);
	}
}

/// <summary>
/// Copies a block of bytes to a target offset.
/// </summary>
public sealed record CopyBlockOperation(
	long SourceStart,
	long SourceEnd,
	long TargetOffset) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		// SourceEnd is inclusive, so 0x10 to 0x1F copies 16 bytes.
		var length = (int)(this.SourceEnd - this.SourceStart + 1);
		var data = new byte[length];

		stream.Position = this.SourceStart;
		if (stream.Read(data, 0, length) != length)
		{
			throw new PatchException(
				$"Could not read {length} bytes from 0x{this.SourceStart:X}");
		}

		stream.Position = this.TargetOffset;
		stream.Write(data, 0, length);
	}
}

/// <summary>
/// Reads bytes from a specified offset and exposes them in <see cref="Result"/>.
/// </summary>
public sealed record ReadBytesOperation(long Offset, int Length) : PatchOperation
{
	/// <summary>
	/// Gets the bytes read from the stream.
	/// </summary>
	public byte[] Result { get; private set; }

	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		stream.Position = this.Offset;
		// Result is assigned before reading, so it holds a partial buffer if the read falls short.
		this.Result = new byte[this.Length];

		if (stream.Read(this.Result, 0, this.Length) != this.Length)
		{
			throw new PatchException(
				$"Could not read {this.Length} bytes at 0x{this.Offset:X}");
		}
	}
}

/// <summary>
/// Asserts that an ASCII phrase exists or does not exist within the stream.
/// </summary>
public sealed record AssertAsciiPhraseOperation(string Phrase, bool ShouldExist = true) : PatchOperation
{
	/// <inheritdoc />
	public override void Execute(Stream stream)
	{
		stream.Position = 0;
		var data = new byte[stream.Length];
		stream.Read(data, 0, data.Length);

		var phraseBytes = System.Text.Encoding.ASCII.GetBytes(this.Phrase);
		var found = FindPattern(data, phraseBytes);

		if (this.ShouldExist && !found)
		{
			throw new PatchException("ASCII phrase \"" + this.Phrase + "\" not found in file");
		}

		if (!this.ShouldExist && found)
		{
			throw new PatchException("ASCII phrase \"" + this.Phrase + "\" unexpectedly found in file");
		}
	}

	private static bool FindPattern(byte[] buffer, byte[] pattern)
	{
		// A phrase longer than the data never matches, while an empty phrase matches at offset 0.
		for (var i = 0; i <= buffer.Length - pattern.Length; i++)
		{
			if (buffer.AsSpan(i, pattern.Length).SequenceEqual(pattern))
			{
				return true;
			}
		}

		return false;
	}
}
