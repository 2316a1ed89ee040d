/*
 * Declares calls that hand a channel of reference type TChannel to a caller's delegate, with or
 * without a result.
 */
using System;

namespace CaldeDor.Services.Clients
{
    public interface IServiceInvoker
    {
        TResult InvokeService<TChannel, TResult>(Func<TChannel, TResult> invokeHandler) where TChannel : class;

        void InvokeService<TChannel>(Action<TChannel> invokeHandler) where TChannel : class;
    }
}
