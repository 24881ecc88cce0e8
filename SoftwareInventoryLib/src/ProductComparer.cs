using System;
using System.Collections.Generic;

namespace SoftwareInventoryLib
{
    /// <summary>
    /// Two products are duplicates when Name and Ver match, ignoring case. Hashes use the same
    /// ordinal case-insensitive comparison so they agree with Equals.
    /// </summary>
    public class ProductComparer : IEqualityComparer<EsProduct>
    {
        public bool Equals(EsProduct x, EsProduct y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            return (string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Ver, y.Ver, StringComparison.OrdinalIgnoreCase));
        }

        public int GetHashCode(EsProduct product)
        {
            if (product is null)
            {
                return 0;
            }
            else
            {
                int hashProductEdition = product.Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(product.Name);
                int hashVersion = product.Ver == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(product.Ver);

                // When both fields are null the hash is 0, the same as for a null product.
                return (hashProductEdition ^ hashVersion);
            }
        }
    }
}
