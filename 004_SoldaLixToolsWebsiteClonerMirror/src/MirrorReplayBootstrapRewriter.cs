using System.Text;

namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Rewrite stage that injects the opt-in replay bootstrap into HTML output.
/// </summary>
public sealed class MirrorReplayBootstrapRewriter : IMirrorContentRewriter
{
    /// <summary>
    /// Without a byte order mark, rewritten pages start with their markup and never gain a leading
    /// BOM; this same instance also decodes input, so bytes that are not valid UTF-8 become
    /// replacement characters.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly MirrorReplayBootstrapPolicy _policy;

    /// <summary>
    /// Initializes a replay bootstrap rewriter.
    /// </summary>
    public MirrorReplayBootstrapRewriter(MirrorReplayBootstrapOptions options)
        : this(new MirrorReplayBootstrapPolicy(options))
    {
    }

    /// <summary>
    /// Initializes a replay bootstrap rewriter from a policy.
    /// </summary>
    public MirrorReplayBootstrapRewriter(MirrorReplayBootstrapPolicy policy)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    }

    /// <summary>
    /// Injects the replay bootstrap into HTML documents when the policy opts in.
    /// </summary>
    public ValueTask<byte[]> RewriteAsync(
        MirrorRewriteContext context,
        byte[] content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(content);
        cancellationToken.ThrowIfCancellationRequested();

        // Non-HTML content skips decoding entirely and is returned as the same array, not a copy.
        if (!MirrorReplayBootstrapPolicy.IsHtml(context))
        {
            return ValueTask.FromResult(content);
        }

        var text = Utf8.GetString(content);
        // When injection is declined the original bytes are returned, so a disabled policy never
        // re-encodes the page.
        if (!_policy.ShouldInject(context, text))
        {
            return ValueTask.FromResult(content);
        }

        return ValueTask.FromResult(Utf8.GetBytes(_policy.Inject(context, text)));
    }
}
