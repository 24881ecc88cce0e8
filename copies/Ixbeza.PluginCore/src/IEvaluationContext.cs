using System.Collections.Generic;
using System.Threading;

namespace Ixbeza.PluginCore
{
    /// <summary>
    /// Defines an explicit "pre-execution" phase to allow for the designer to execute
    /// external plugins with pattern substitutions, attributes, and constant lookups
    /// </summary>
    public interface IEvaluationContext
    {
		/// <summary>
		/// handles the case of determining what type of object this parameter was returned as
		/// and as needed performing processing on it so a valid type is returned.
		/// </summary>
		/// <param name="parameter"></param>
		object ResolveArgument(object parameter);

		/// <summary>
		/// ExecuteMethod uses whatever list this returns and may add to, remove from or replace
		/// entries in it. A null or empty result invokes the method with no arguments.
		/// </summary>
		List<object> ResolveArguments( List<object> arguments);

		/// <summary>
		/// Allows coupling to exist between contextually bound pieces of information
		/// </summary>
		IDataContext DataContext { get; }

		/// <summary>
		/// FieldServices and other core code can provide a cancel token
		/// which is empty in the default implementation
		/// </summary>
		CancellationToken CancelToken { get; }
    }
}
