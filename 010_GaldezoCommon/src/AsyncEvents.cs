using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galdezo.Common
{
    /// <summary>
    /// Contains extension methods for async event handlers.
    /// </summary>
    public static class AsyncEvents
    {
        /// <summary>
        /// Delegate for an asynchronous event handler.
        /// </summary>
        /// <typeparam name="TEventArgs">Event argument type.</typeparam>
        /// <param name="sender">Event sender.</param>
        /// <param name="args">Event arguments.</param>
        /// <returns>Task to await to wait for handler completion.</returns>
        public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs args);

        /// <summary>
        /// Invokes an asynchronous event handler.
        /// This method returns after all event handlers have been invoked, and all asynchronous consumers have run to completion.
        /// </summary>
        /// <param name="handlers">Event handlers to invoke.</param>
        /// <param name="sender">Event sender.</param>
        /// <param name="args">Event arguments.</param>
        /// <returns>Task to await to wait for all event handlers to be invoked.</returns>
        public static async Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> handlers, object sender, TEventArgs args)
        {
            if (handlers != null)
            {
                List<System.Exception> exceptions = null;
                var handlerList = handlers.GetInvocationList();
                for (int index = 0; index < handlerList.Length; ++index)
                {
                    var handler = (AsyncEventHandler<TEventArgs>)handlerList[index];
                    try
                    {
                        await handler(sender, args).ConfigureAwait(false);
                    }
                    catch (System.Exception inner)
                    {
                        if (exceptions == null)
                        {
                            exceptions = new List<System.Exception>(2);
                        }
                        exceptions.Add(inner);
                    }
                }

                if (exceptions != null)
                {
                    throw new System.AggregateException(exceptions);
                }
            }
        }
    }
}
