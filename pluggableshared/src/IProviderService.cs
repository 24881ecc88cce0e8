/*
 * Declares a service with Start, Stop and IsRunning, where Start takes a cancellation token.
 */
using System.Threading;

namespace pluggableshared
{
   public interface IProviderService
   {
       bool Start(CancellationToken token);
       void Stop();
       bool IsRunning { get; }
   }
}
