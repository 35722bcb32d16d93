/*
 * Request body carrying a CRI and a single master data item.
 */
using System;

namespace API.Impl.Data
{
    public class InsertMasterDataRequest
    {
        public Guid CRI { get; set; }
        public MasterDataItem dataitem { get; set; }
    }
}
