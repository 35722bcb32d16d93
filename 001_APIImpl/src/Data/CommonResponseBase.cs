/*
 * Abstract base that gives every derived response a Guid CRI.
 */
using System;

namespace API.Impl.Data
{
    public abstract class CommonResponseBase
    {
        public Guid CRI { get; set; }
    }
}
