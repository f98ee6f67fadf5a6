/*
 * Carries one line of runtime status text. TransferClientBase sends each logged message, prefixed
 * with its friendly name.
 */
using System;
using brirelio.Next;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// 运行时信息更新的事件参数
    /// </summary>
    public class RuntimeInfoUpdatedEventArgs:EventArgs
    {
        public RuntimeInfoUpdatedEventArgs(string info)
        {
            info.ShouldBeNotNullArgument(nameof(info));
            RuntimeInfo = info;
        }

        public string RuntimeInfo { get; }
    }
}
