// A stand-in for real model weights, which cannot be downloaded here. Writes a tiny random-weight
// LLaMA-architecture GGUF chat model that llama.cpp loads and runs (its replies are gibberish, and
// it embeds text by mean pooling), and a BERT-architecture file that is only listed as embedding-only.
using System.Text;

namespace BraroRa.Stubs.TinyGguf;

/// <summary>Writes the tiny GGUF model files.</summary>
public static class TinyGgufWriter
{
    public const string ChatFileName = "tiny-chat.gguf";
    public const string EmbeddingFileName = "tiny-embedding.gguf";
    public const int EmbeddingLength = 64;

    private const int Heads = 4, FeedForward = 128, Blocks = 2, Specials = 5;

    private const string ChatTemplate =
        "{% for message in messages %}{{'<|im_start|>' + message['role'] + '\n' + message['content'] + '<|im_end|>' + '\n'}}" +
        "{% endfor %}{% if add_generation_prompt %}{{ '<|im_start|>assistant\n' }}{% endif %}";

    /// <summary>Writes both files into the folder and returns their paths.</summary>
    public static (string Chat, string Embedding) WriteModels(string folder)
    {
        Directory.CreateDirectory(folder);
        var chat = Path.Combine(folder, ChatFileName);
        var embedding = Path.Combine(folder, EmbeddingFileName);
        WriteChat(chat);
        // Only its metadata matters: it is listed and left out, never loaded.
        Write(embedding, [("general.architecture", "bert"), ("general.name", "tiny-embedding"), ("bert.pooling_type", 1u)], []);
        return (chat, embedding);
    }

    private static void WriteChat(string path)
    {
        // Specials (unknown, then control tokens), then the 256 byte tokens an SPM vocabulary falls back to.
        var tokens = new[] { "<unk>", "<s>", "</s>", "<|im_start|>", "<|im_end|>" }
            .Concat(Enumerable.Range(0, 256).Select(b => $"<0x{b:X2}>")).ToArray();
        var types = tokens.Select((_, i) => i == 0 ? 2 : i < Specials ? 3 : 6).ToArray();
        var vocab = tokens.Length;
        var random = new Random(1234);
        float[] Weights(int count, float scale = 0.2f) =>
            Enumerable.Range(0, count).Select(_ => (float)(random.NextDouble() * 2 - 1) * scale).ToArray();
        float[] Ones(int count) => Enumerable.Repeat(1f, count).ToArray();
        // Only printable ASCII bytes get output weights, so the gibberish is readable and the
        // specials (end of turn among them) are rarely sampled.
        var output = new float[vocab * EmbeddingLength];
        for (var t = Specials + 0x20; t <= Specials + 0x7E; t++)
            Weights(EmbeddingLength, 1f).CopyTo(output, t * EmbeddingLength);

        var tensors = new List<(string, long[], float[])>
        {
            ("token_embd.weight", [EmbeddingLength, vocab], Weights(vocab * EmbeddingLength, 1f)),
            ("output_norm.weight", [EmbeddingLength], Ones(EmbeddingLength)),
            ("output.weight", [EmbeddingLength, vocab], output),
        };
        for (var b = 0; b < Blocks; b++)
        {
            tensors.Add(($"blk.{b}.attn_norm.weight", [EmbeddingLength], Ones(EmbeddingLength)));
            foreach (var name in new[] { "attn_q", "attn_k", "attn_v", "attn_output" })
                tensors.Add(($"blk.{b}.{name}.weight", [EmbeddingLength, EmbeddingLength], Weights(EmbeddingLength * EmbeddingLength)));
            tensors.Add(($"blk.{b}.ffn_norm.weight", [EmbeddingLength], Ones(EmbeddingLength)));
            tensors.Add(($"blk.{b}.ffn_gate.weight", [EmbeddingLength, FeedForward], Weights(EmbeddingLength * FeedForward)));
            tensors.Add(($"blk.{b}.ffn_up.weight", [EmbeddingLength, FeedForward], Weights(EmbeddingLength * FeedForward)));
            tensors.Add(($"blk.{b}.ffn_down.weight", [FeedForward, EmbeddingLength], Weights(EmbeddingLength * FeedForward)));
        }

        Write(path,
        [
            ("general.architecture", "llama"), ("general.name", "tiny-chat"),
            ("llama.context_length", 512u), ("llama.embedding_length", (uint)EmbeddingLength),
            ("llama.block_count", (uint)Blocks), ("llama.feed_forward_length", (uint)FeedForward),
            ("llama.attention.head_count", (uint)Heads), ("llama.attention.head_count_kv", (uint)Heads),
            ("llama.rope.dimension_count", (uint)(EmbeddingLength / Heads)),
            ("llama.attention.layer_norm_rms_epsilon", 1e-5f), ("llama.pooling_type", 1u),
            ("tokenizer.ggml.model", "llama"), ("tokenizer.ggml.tokens", tokens),
            ("tokenizer.ggml.scores", new float[vocab]), ("tokenizer.ggml.token_type", types),
            ("tokenizer.ggml.unknown_token_id", 0u), ("tokenizer.ggml.bos_token_id", 1u),
            ("tokenizer.ggml.eos_token_id", 4u), ("tokenizer.chat_template", ChatTemplate),
        ], tensors);
    }

    /// <summary>GGUF v3: header, key-value metadata, tensor infos, then F32 data aligned to 32 bytes.</summary>
    private static void Write(string path, (string Key, object Value)[] metadata, List<(string Name, long[] Dims, float[] Data)> tensors)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("GGUF"u8);
        w.Write(3u);
        w.Write((ulong)tensors.Count);
        w.Write((ulong)metadata.Length);
        foreach (var (key, value) in metadata)
        {
            Str(w, key);
            Value(w, value);
        }
        ulong offset = 0;
        foreach (var (name, dims, data) in tensors)
        {
            Str(w, name);
            w.Write((uint)dims.Length);
            foreach (var d in dims) w.Write((ulong)d);
            w.Write(0u); // F32
            w.Write(offset);
            offset += Align((ulong)data.Length * 4);
        }
        Pad(w);
        foreach (var (_, _, data) in tensors)
        {
            foreach (var f in data) w.Write(f);
            Pad(w);
        }
    }

    private static ulong Align(ulong n) => (n + 31) / 32 * 32;

    private static void Pad(BinaryWriter w) => w.Write(new byte[(int)(Align((ulong)w.BaseStream.Position) - (ulong)w.BaseStream.Position)]);

    private static void Str(BinaryWriter w, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        w.Write((ulong)bytes.Length);
        w.Write(bytes);
    }

    private static void Value(BinaryWriter w, object value)
    {
        switch (value)
        {
            case uint u: w.Write(4u); w.Write(u); break;
            case float f: w.Write(6u); w.Write(f); break;
            case string s: w.Write(8u); Str(w, s); break;
            case string[] a: w.Write(9u); w.Write(8u); w.Write((ulong)a.Length); foreach (var s in a) Str(w, s); break;
            case float[] a: w.Write(9u); w.Write(6u); w.Write((ulong)a.Length); foreach (var f in a) w.Write(f); break;
            case int[] a: w.Write(9u); w.Write(5u); w.Write((ulong)a.Length); foreach (var i in a) w.Write(i); break;
        }
    }
}
