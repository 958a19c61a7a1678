/*
 * Declares only string constants; being const, their values are compiled into any code that
 * references them.
 */
using Dorneno.Zgw.Common.Extensions;
using Dorneno.Zgw.Zrc.DXO;
using DornenoConstants = Dorneno.Zgw.Zrc.Constants;
using ZtcIConstants = Dorneno.Zgw.Ztc.Interfaces.Constants;

namespace Dorneno.Zgw.Zrc.Mappers
{
    public static class ZaakinformatieobjectenMapper
    {
        /// <summary>
        /// Titel and Creatiedatum hold keys unlike their names, while the rest hold lowercase or
        /// prefixed strings.
        /// </summary>
        public const string Titel = "TEXT1";
        public const string Beschrijving = "beschrijving";
        public const string Creatiedatum = "ITEM_CREATED";
        public const string DestructionDate = "vernietigingsdatum";
        public const string ZAAKINFORMATIEOBJECT_VAR = "ZGWAPI_ZAAKINFORMATIEOBJECT_";
    }
}
