/*
 * Turns a rendered page's interactive elements into a deterministic exploration plan, plus a
 * separate record of every interaction judged to change remote state. CreatePlan discards hidden,
 * disabled or selector-less elements. It classifies each remaining element through
 * ClassifyMutation and builds a kind-specific candidate with a stable key and a priority. It then
 * keeps one candidate per key and sorts the result by priority and then key. The depth setting and
 * each candidate's mutation decision decide which candidates are selected, while all mutation
 * candidates are reported with a flag saying whether they were selected. Risk comes first from the
 * effective HTTP method and second from verb-like tokens in the element's text and attributes.
 */
using SoldaLix.Tools.WebsiteCloner.Core.Models;

namespace SoldaLix.Tools.WebsiteCloner.Crawling;

/// <summary>
/// Converts runtime-extracted interactions into deterministic exploration
/// candidates while keeping unsafe mutations separately classified.
/// </summary>
public static class ExplorationPlanningPolicy
{
    /// <summary>
    /// Lowercase phrases matched as substrings of the joined element text and attributes; a match
    /// marks a non-form element as a possible mutation. Because matching is by substring, a token
    /// inside a longer word also counts, e.g. "postal" contains "post".
    /// </summary>
    private static readonly string[] MutationTextTokens =
    [
        "add to cart",
        "apply",
        "buy",
        "cancel",
        "checkout",
        "create",
        "delete",
        "log out",
        "logout",
        "order",
        "pay",
        "post",
        "purchase",
        "remove",
        "save",
        "send",
        "submit",
        "subscribe",
        "update",
        "upload"
    ];

    /// <summary>
    /// Creates a bounded plan from rendered-page interaction snapshots.
    /// </summary>
    public static ExplorationPlan CreatePlan(
        Uri pageUrl,
        ReplayOptions options,
        IEnumerable<ExplorationElement> elements)
    {
        ArgumentNullException.ThrowIfNull(pageUrl);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(elements);

        // With no depth the plan is empty and no mutations are recorded either, because
        // classification never runs.
        if (options.ExplorationDepth == ExplorationDepth.None)
        {
            return new ExplorationPlan([], []);
        }

        // Null candidates come from unsupported kinds, missing link URLs or off-site targets. Keys
        // are prefixed by kind, so candidates in one group share a priority and the stable OrderBy
        // keeps the first in input order. Sorting by priority and then ordinal key makes the plan
        // independent of input order: links (10), router anchors (20), controls (30), forms (40).
        var candidates = elements
            .Where(IsInteractable)
            .Select(element => TryCreateCandidate(pageUrl, options.MutationPolicy, element))
            .Where(candidate => candidate is not null)
            .Select(candidate => candidate!)
            .GroupBy(candidate => candidate.StableKey, StringComparer.Ordinal)
            .Select(group => group.OrderBy(candidate => candidate.Priority).First())
            .OrderBy(candidate => candidate.Priority)
            .ThenBy(candidate => candidate.StableKey, StringComparer.Ordinal)
            .ToArray();

        // A candidate is selected only if its kind is allowed at this depth and its mutation
        // classification reports CanExecute.
        var selected = candidates
            .Where(candidate => IsSelectedForDepth(candidate, options.ExplorationDepth))
            .Where(candidate => candidate.Mutation.CanExecute)
            .ToArray();

        // Keys are unique after grouping, so this set lets each mutation record look up whether
        // that same candidate made it into the plan.
        var selectedKeys = selected.Select(candidate => candidate.StableKey)
            .ToHashSet(StringComparer.Ordinal);

        // Records are built from all de-duplicated candidates, not only selected ones, so
        // depth-excluded or blocked mutations still appear with IsSelected false.
        var mutations = candidates
            .Where(candidate => candidate.Mutation.IsMutation)
            .Select(candidate => new ExplorationMutationRecord(
                candidate.StableKey,
                candidate.Kind,
                candidate.Selector,
                candidate.Mutation.Risk,
                candidate.Mutation.Decision,
                candidate.Mutation.Reason)
            {
                TargetUrl = candidate.TargetUrl,
                Method = candidate.Method,
                IsSelected = selectedKeys.Contains(candidate.StableKey)
            })
            .ToArray();

        return new ExplorationPlan(selected, mutations);
    }

    /// <summary>
    /// Classifies whether one interaction needs special mutation handling.
    /// </summary>
    public static ExplorationMutationClassification ClassifyMutation(
        ExplorationElement element,
        MutationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(element);

        // The method is derived once and used for both risk and reason so they agree; e.g. a
        // button with data-method="delete" gives DELETE, risk Likely, and a reason naming DELETE.
        var method = EffectiveMethod(element);
        var risk = ClassifyRisk(element, method);
        // Non-mutating interactions report NotMutation whatever the policy, but still carry the
        // policy in the classification.
        if (risk == ExplorationMutationRisk.None)
        {
            return new ExplorationMutationClassification(
                risk,
                ExplorationMutationDecision.NotMutation,
                policy,
                "Safe navigation or read-only interaction.");
        }

        // UnsafeCrawl allows mutations outright and RiskGated defers them to a gate; any other
        // policy value falls to Blocked.
        var decision = policy switch
        {
            MutationPolicy.UnsafeCrawl => ExplorationMutationDecision.Allowed,
            MutationPolicy.RiskGated => ExplorationMutationDecision.RequiresRiskGate,
            _ => ExplorationMutationDecision.Blocked
        };

        return new ExplorationMutationClassification(
            risk,
            decision,
            policy,
            MutationReason(element, method, risk));
    }

    private static ExplorationCandidate? TryCreateCandidate(
        Uri pageUrl,
        MutationPolicy mutationPolicy,
        ExplorationElement element)
    {
        // Classification runs before the kind switch so every candidate carries one; unsupported
        // kinds return null and CreatePlan filters them out.
        var mutation = ClassifyMutation(element, mutationPolicy);
        return element.Kind switch
        {
            ExplorationElementKind.Link => CreateLinkCandidate(pageUrl, element, mutation),
            ExplorationElementKind.RouterAnchor => CreateRouterAnchorCandidate(pageUrl, element, mutation),
            ExplorationElementKind.Control => CreateControlCandidate(element, mutation),
            ExplorationElementKind.Form => CreateFormCandidate(pageUrl, element, mutation),
            _ => null
        };
    }

    private static ExplorationCandidate? CreateLinkCandidate(
        Uri pageUrl,
        ExplorationElement element,
        ExplorationMutationClassification mutation)
    {
        // A link without a URL has nothing to navigate to and is dropped.
        if (element.Url is null)
        {
            return null;
        }

        // Relative hrefs resolve against the page; targets off the site or not likely to be pages,
        // per CrawlUrlPolicy.IsLikelyPageUrl, are dropped.
        var targetUrl = ToAbsoluteUri(pageUrl, element.Url);
        if (!IsSameSitePage(pageUrl, targetUrl))
        {
            return null;
        }

        // The normalized URL is both the navigation target and the input to the canonical key, so
        // duplicates are decided on the normalized form.
        targetUrl = SpiderUri.Normalize(targetUrl);
        return new ExplorationCandidate(
            ExplorationElementKind.Link,
            ExplorationActionKind.Navigate,
            element.Selector,
            "link:" + SpiderUri.CanonicalKey(targetUrl),
            mutation)
        {
            TargetUrl = targetUrl,
            Method = "GET",
            Priority = 10
        };
    }

    private static ExplorationCandidate? CreateRouterAnchorCandidate(
        Uri pageUrl,
        ExplorationElement element,
        ExplorationMutationClassification mutation)
    {
        // A router anchor without a URL targets the current page. Unlike links, it skips the
        // page-likeness check. Its key uses the selector and the unnormalized resolved URL, so two
        // anchors with different selectors stay separate even when they point to the same URL.
        var targetUrl = element.Url is null ? pageUrl : ToAbsoluteUri(pageUrl, element.Url);
        if (!SpiderUri.SameSiteAcrossHttpSchemes(targetUrl, pageUrl))
        {
            return null;
        }

        return new ExplorationCandidate(
            ExplorationElementKind.RouterAnchor,
            ExplorationActionKind.Click,
            element.Selector,
            $"router-anchor:{element.Selector}:{targetUrl}",
            mutation)
        {
            TargetUrl = targetUrl,
            Method = "GET",
            Priority = 20
        };
    }

    private static ExplorationCandidate? CreateControlCandidate(
        ExplorationElement element,
        ExplorationMutationClassification mutation)
    {
        // Controls have no target URL and their key is just the selector, so elements sharing a
        // selector collapse into one candidate.
        var method = EffectiveMethod(element);
        return new ExplorationCandidate(
            ExplorationElementKind.Control,
            ExplorationActionKind.Click,
            element.Selector,
            "control:" + element.Selector,
            mutation)
        {
            Method = method,
            Priority = 30
        };
    }

    private static ExplorationCandidate? CreateFormCandidate(
        Uri pageUrl,
        ExplorationElement element,
        ExplorationMutationClassification mutation)
    {
        // A form without an action submits to the current page; its key joins selector, effective
        // method and canonical target, so one selector with a different method or target gives a
        // distinct key.
        var targetUrl = element.Url is null ? pageUrl : ToAbsoluteUri(pageUrl, element.Url);
        if (!SpiderUri.SameSiteAcrossHttpSchemes(targetUrl, pageUrl))
        {
            return null;
        }

        var method = EffectiveMethod(element);
        return new ExplorationCandidate(
            ExplorationElementKind.Form,
            ExplorationActionKind.SubmitForm,
            element.Selector,
            $"form:{element.Selector}:{method}:{SpiderUri.CanonicalKey(targetUrl)}",
            mutation)
        {
            TargetUrl = targetUrl,
            Method = method,
            Priority = 40
        };
    }

    /// <summary>
    /// At All every kind qualifies; at any other non-None depth only links and router anchors do,
    /// so controls and forms are still recorded as mutations but never selected.
    /// </summary>
    private static bool IsSelectedForDepth(ExplorationCandidate candidate, ExplorationDepth depth)
    {
        if (depth == ExplorationDepth.All)
        {
            return true;
        }

        return candidate.Kind is ExplorationElementKind.Link or ExplorationElementKind.RouterAnchor;
    }

    /// <summary>
    /// Elements failing this test are dropped before classification, so they never appear even in
    /// the mutation records.
    /// </summary>
    private static bool IsInteractable(ExplorationElement element) =>
        element.IsVisible && element.IsEnabled && !string.IsNullOrWhiteSpace(element.Selector);

    private static bool IsSameSitePage(Uri pageUrl, Uri candidateUrl) =>
        SpiderUri.SameSiteAcrossHttpSchemes(candidateUrl, pageUrl) &&
        CrawlUrlPolicy.IsLikelyPageUrl(candidateUrl);

    /// <summary>
    /// Absolute URLs are kept as they are; relative ones resolve against the page, e.g. "../a" from
    /// path /b/c becomes /a on the same host.
    /// </summary>
    private static Uri ToAbsoluteUri(Uri pageUrl, Uri candidateUrl) =>
        candidateUrl.IsAbsoluteUri ? candidateUrl : new Uri(pageUrl, candidateUrl);

    /// <summary>
    /// Order matters. An unsafe method always gives Likely. A form with a safe method then returns
    /// None before any text matching, so a GET form labelled "Submit" is not a mutation. Other
    /// kinds become Possible on a token match or, for controls, a submit type.
    /// </summary>
    private static ExplorationMutationRisk ClassifyRisk(ExplorationElement element, string method)
    {
        if (IsUnsafeMethod(method))
        {
            return ExplorationMutationRisk.Likely;
        }

        if (element.Kind == ExplorationElementKind.Form)
        {
            return ExplorationMutationRisk.None;
        }

        if (IsMutationTokenPresent(element))
        {
            return ExplorationMutationRisk.Possible;
        }

        if (element.Kind == ExplorationElementKind.Control &&
            string.Equals(NormalizeToken(element.Type), "submit", StringComparison.Ordinal))
        {
            return ExplorationMutationRisk.Possible;
        }

        return ExplorationMutationRisk.None;
    }

    /// <summary>
    /// Precedence is a non-blank formmethod attribute, then data-method, then the element's Method,
    /// defaulting to GET; results are trimmed and uppercased, so " post " becomes POST.
    /// </summary>
    private static string EffectiveMethod(ExplorationElement element)
    {
        if (TryGetAttribute(element, "formmethod", out var formMethod))
        {
            return NormalizeMethod(formMethod);
        }

        if (TryGetAttribute(element, "data-method", out var dataMethod))
        {
            return NormalizeMethod(dataMethod);
        }

        return string.IsNullOrWhiteSpace(element.Method) ? "GET" : NormalizeMethod(element.Method);
    }

    /// <summary>
    /// Anything outside these four verbs counts as unsafe, including unknown or misspelled methods.
    /// </summary>
    private static bool IsUnsafeMethod(string method) =>
        method is not ("GET" or "HEAD" or "OPTIONS" or "TRACE");

    private static string MutationReason(
        ExplorationElement element,
        string method,
        ExplorationMutationRisk risk)
    {
        // Called only for non-None risk; an unsafe method gets a reason naming it, and other risks
        // get a fixed message.
        if (IsUnsafeMethod(method))
        {
            return "Interaction uses unsafe HTTP method " + method + ".";
        }

        return risk == ExplorationMutationRisk.Likely
            ? "Interaction is likely to mutate remote state."
            : "Interaction text or attributes match mutation-oriented verbs.";
    }

    private static bool IsMutationTokenPresent(ExplorationElement element)
    {
        // Fields are joined with spaces so a token can match in any of them, with missing values
        // as empty strings. A multi-word token can match across two fields, e.g. Text "log"
        // followed by Role "out" yields "log out".
        var text = string.Join(
            " ",
            element.Text ?? string.Empty,
            element.Role ?? string.Empty,
            element.TagName ?? string.Empty,
            element.Type ?? string.Empty,
            AttributeValue(element, "aria-label"),
            AttributeValue(element, "title"),
            AttributeValue(element, "name"),
            AttributeValue(element, "id"),
            element.Url?.ToString() ?? string.Empty);

        // Lowercasing the whole string, and each token the same way, makes matching
        // case-insensitive.
        var normalized = NormalizeToken(text);
        return MutationTextTokens.Any(token => normalized.Contains(NormalizeToken(token), StringComparison.Ordinal));
    }

    private static bool TryGetAttribute(ExplorationElement element, string name, out string value)
    {
        // Blank values count as absent, so an empty formmethod falls through to data-method.
        if (element.Attributes.TryGetValue(name, out var rawValue) &&
            !string.IsNullOrWhiteSpace(rawValue))
        {
            value = rawValue;
            return true;
        }

        value = string.Empty;
        return false;
    }

    private static string AttributeValue(ExplorationElement element, string name) =>
        element.Attributes.TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>
    /// Blank methods default to GET so callers always compare against uppercase verbs.
    /// </summary>
    private static string NormalizeMethod(string? method) =>
        string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim().ToUpperInvariant();

    private static string NormalizeToken(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
}
