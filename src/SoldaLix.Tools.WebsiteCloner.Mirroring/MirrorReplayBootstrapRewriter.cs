namespace SoldaLix.Tools.WebsiteCloner.Mirroring;

/// <summary>
/// Rewrite stage that injects the opt-in replay bootstrap into HTML output.
/// </summary>
public sealed class MirrorReplayBootstrapRewriter : IMirrorContentRewriter
{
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

        // The page is read and written back in the charset its content type names, UTF-8 without a
        // BOM when it names none, so a page in a single-byte charset keeps its characters.
        var encoding = MirrorContentRewriter.ContentEncoding(context.ContentType);
        var text = encoding.GetString(content);
        // When injection is declined the original bytes are returned, so a disabled policy never
        // re-encodes the page.
        if (!_policy.ShouldInject(context, text))
        {
            return ValueTask.FromResult(content);
        }

        return ValueTask.FromResult(encoding.GetBytes(_policy.Inject(context, text)));
    }
}
