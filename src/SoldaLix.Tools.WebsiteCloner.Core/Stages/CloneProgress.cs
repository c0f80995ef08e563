/*
 * Immutable stage progress report: completed count, nullable total, message.
 */
namespace SoldaLix.Tools.WebsiteCloner.Core.Stages;

public sealed record CloneProgress(
    CloneStage Stage,
    int Completed,
    int? Total,
    string Message);
