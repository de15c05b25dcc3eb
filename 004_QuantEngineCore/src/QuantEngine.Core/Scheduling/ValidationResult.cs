using System.Collections.Generic;

namespace QuantEngine.Core.Scheduling
{
    /// <summary>
    /// 数据验证任务返回结果（供调度器使用）
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> FailedChecks { get; set; } = new();
        public string Status { get; set; } = "PASS";
    }
}
