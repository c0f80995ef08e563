/*
 * Result of testing one pattern; Confidence defaults to 0 and Reason to empty.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Models;

public sealed record ClonePatternMatch(
    string PatternId,
    bool Supported,
    int Confidence = 0,
    string Reason = "");
