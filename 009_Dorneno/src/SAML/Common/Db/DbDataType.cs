/*
 * Names four database column data types: VarChar, Char, Numeric and DateTime.
 */
using System;

namespace Dorneno.SAML.Common.Db
{
    public enum DbDataType { VarChar, Char, Numeric, DateTime }
}
