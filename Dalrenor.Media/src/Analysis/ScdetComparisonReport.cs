/*
 * Result records for scoring detected scene cuts against reference cuts. They hold matched pairs
 * with their time difference and scores, counts, precision, recall, F1 and the unmatched times on
 * each side.
 */
namespace Dalrenor.Media.Analysis;

public sealed record ScdetCut(double TimeSeconds, double Score);

public sealed record ScdetMatchedCut(double DetectedSeconds, double ReferenceSeconds, double DeltaSeconds, double DetectedScore, double ReferenceScore);

public sealed record ScdetComparisonReport(int ReferenceCount, int DetectedCount, int MatchedCount, double Precision, double Recall, double F1, IReadOnlyList<ScdetMatchedCut> Matches, IReadOnlyList<double> MissedReferenceTimes, IReadOnlyList<double> ExtraDetectedTimes);
