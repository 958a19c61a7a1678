/*
 * Finds the row in the first table whose LastModified date lies nearest the searched date,
 * measured as an absolute tick difference.
 */
using System;
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.Zgw.Drc.Mappers
{
    public static class DrcMapperCommon
    {
        public static DataRow GetVersionFileRowByClosestModifiedDate(this DataSet ds, DateTime searchedRegistrationDate)
        {
            DateTime itemDate;

            DataRow fileVersion = null;

            // A null data set, or one with no tables or rows, returns null.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                var dr = ds.Tables[0].Rows;
                fileVersion = dr[0];
                var registrationDate = DornenoGlobal.ConvertNullToDate(dr[0]["LastModified"]);
                // Row 0 seeds the running minimum, and the loop checks it again.
                long minVal = Math.Abs(searchedRegistrationDate.Ticks - registrationDate.Ticks);
                foreach (DataRow row in dr)
                {
                    itemDate = DornenoGlobal.ConvertNullToDate(row["LastModified"]);
                    long newMin = Math.Abs(searchedRegistrationDate.Ticks - itemDate.Ticks);
                    // Because of <=, ties go to the later row: with rows two hours before and
                    // after the date, the second wins.
                    if (newMin <= minVal)
                    {
                        minVal = newMin ;
                        fileVersion = row;
                    }
                }           
            }
            return fileVersion;
        }
    }
}
