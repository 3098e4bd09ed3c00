/*
 * The dsm_log_limit command prints the limit when given no argument. On the host, a whole number
 * from 1 to 512 is saved to the Performance config, and any other input prints the usage line.
 */
using Xunit;

public class LogLimitCommandTests : Harness
{
    private const string Usage = "Use dsm_log_limit 1-512 on the host or server console.";

    [Fact]
    public void LogLimitShowsSetsAndRefuses()
    {
        Assert.Contains("Maximum logs per pile: 100", Run("console dsm_log_limit"));
        Assert.Contains("Maximum visible logs updated to 64. Storage capacity is unchanged.", Run("console dsm_log_limit 64"));
        Assert.Contains("Maximum logs per pile: 64", Run("console dsm_log_limit"));
        Assert.Contains("Performance/Maximum logs per pile = 64", Run("config Performance/Maximum logs per pile"));
        Assert.Contains("updated to 1.", Run("console dsm_log_limit 1"));
        Assert.Contains("updated to 512.", Run("console dsm_log_limit 512"));
        foreach (string wrong in new[] { "0", "513", "-4", "ten", "5 6" })
            Assert.Contains(Usage, Run("console dsm_log_limit " + wrong));
        // On a client even a valid value is refused, and the host's last value of 512 stays.
        Run("client");
        Assert.Contains(Usage, Run("console dsm_log_limit 100"));
        Assert.Contains("Maximum logs per pile: 512", Run("console dsm_log_limit"));
    }
}
