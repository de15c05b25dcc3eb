/*
 * Maps a one-day velocity reading to a chasing verdict and status pair using two fixed cutoffs,
 * and returns them together with the input rounded to four decimal places.
 */
namespace QuantEngine.Core.Domain;

/// <summary>
/// Anti-Chasing 판정 결과.
/// </summary>
public class AntiChasingResult
{
    public string AntiChasingVerdict { get; set; } = "CLEAR";
    public string AntiChasingVelocityStatus { get; set; } = "PASS";
    public double Velocity1dInput { get; set; }
}

public static class AntiChasingCalculator
{
    /// <summary>
    /// 속도(Velocity)의 급증 여부를 판단하여 추격매수 방지 플래그를 반환합니다.
    /// </summary>
    public static AntiChasingResult ComputeAntiChasing(double velocity1d)
    {
        string verdict;
        string velocityStatus;

        // Cutoffs are checked from high to low: 3.0 or more blocks, 1.5 up to just under 3.0
        // waits, and anything lower passes, including negatives and NaN. For example, 2.2 yields
        // PULLBACK_WAIT and WAIT.
        if (velocity1d >= 3.0)
        {
            verdict = "BLOCK_CHASE";
            velocityStatus = "BLOCKED";
        }
        else if (velocity1d >= 1.5)
        {
            verdict = "PULLBACK_WAIT";
            velocityStatus = "WAIT";
        }
        else
        {
            verdict = "CLEAR";
            velocityStatus = "PASS";
        }

        return new AntiChasingResult
        {
            AntiChasingVerdict = verdict,
            AntiChasingVelocityStatus = velocityStatus,
            Velocity1dInput = Math.Round(velocity1d, 4)
        };
    }
}
