using System;
using System.Collections.Generic;

namespace System
{
    public static class Retry
    {
        /// <summary>
        /// Executes action function and retries multiple times in case of exceptions.
        /// This function should be used in conjuction with the Wait helper functions when the
        /// system is expected to respond very slowly and when code execution failure is ok.
        /// </summary>
        /// <param name="pAction">Function to execute</param>
        /// <param name="pRetryWaitDuration">Wait duration in milliseconds</param>
        /// <param name="pRetryCount">Retry count</param>
        /// <param name="pReturnExceptionList">Flag that controls whether the aggregated exception list is returned in case pAction invocation fails</param>
        /// <param name="pCustomMessage">Custom message that will be used in conjuction with the retry function exceptions</param>
        /// <exception cref="AggregateException">Retry exceptions aggregate</exception>
        public static void Do(System.Action pAction, int pRetryWaitDuration, int pRetryCount = 3, bool pReturnExceptionList = false, string pCustomMessage = "")
        {
            // The action is wrapped as a Func returning null so both overloads share one retry
            // loop.
            Do<object>(() =>
            {
                pAction();
                return null;
            }, pRetryWaitDuration, pRetryCount, pReturnExceptionList, pCustomMessage);
        }

        /// <summary>
        /// Executes function and retries multiple times in case of exceptions
        /// </summary>
        /// <typeparam name="T">Function return type</typeparam>
        /// <param name="pAction">Function to execute</param>
        /// <param name="pRetryWaitDuration">Wait duration in milliseconds</param>
        /// <param name="pRetryCount">Retry count</param>
        /// <param name="pReturnExceptionList">Flag that controls whether the aggregated exception list is returned in case pAction invocation fails</param>
        /// <param name="pCustomMessage">Custom message that will be used in conjuction with the retry function exceptions</param>
        /// <exception cref="AggregateException">Retry exceptions aggregate</exception>
        public static T Do<T>(Func<T> pAction, int pRetryWaitDuration, int pRetryCount = 3, bool pReturnExceptionList = false, string pCustomMessage = "")
        {
            List<Exception> exceptionList = new List<Exception>();
            // pRetryCount is the total number of tries, not extra ones; zero or a negative count
            // never calls pAction and goes straight to the final outcome.
            for (int i=0; i<pRetryCount; i++)
            {
                try 
                {
                    return pAction();
                }
                catch (Exception e)
                {
                    // Exceptions are kept only when they will be reported, so the list stays empty
                    // otherwise.
                    if (pReturnExceptionList)
                    {
                        exceptionList.Add(e);
                    }
                    // The pause also follows the last failed try, so three failures with 500 ms
                    // waits spend 1500 ms sleeping before the final outcome is reached.
                    System.Threading.Thread.Sleep(pRetryWaitDuration);
                    continue;
                }
            }
            // After every try fails, the outcome depends on both flags: a message or the collected
            // list makes it throw, while no list and an empty message fall through and return
            // default(T), so callers cannot tell failure from a real default value.
            if (pReturnExceptionList && pCustomMessage != string.Empty)
            {
                throw new AggregateException(pCustomMessage, exceptionList);
            }
            else if (pReturnExceptionList && pCustomMessage == string.Empty)
            {
                throw new AggregateException(exceptionList);
            }
            else if (!pReturnExceptionList && pCustomMessage != string.Empty)
            {
                throw new AggregateException(pCustomMessage);
            }
            return default(T);
        }
    }
}
