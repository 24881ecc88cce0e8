/*
 * Declares how TPM details are gathered into dictionaries, with problems recorded in a
 * caller-supplied error dictionary.
 */
using System.Collections.Generic;

namespace Ixbeza.HDC
{
    public interface ITpmHanlder
    {
        bool GetTpmClassDetails(ref Dictionary<string, object> tpmInfo, ref Dictionary<string, object> scanErrors);

        /// <summary>
        /// Here tpmInfo is out, so implementations must assign it instead of adding to one the
        /// caller passes in.
        /// </summary>
        bool GetTpmDetails(out Dictionary<string, object> tpmInfo, ref Dictionary<string, object> scanErrors);
    }
}
