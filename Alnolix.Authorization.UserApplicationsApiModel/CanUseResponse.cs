/*
 * Says whether the application and each add-on, keyed by Guid, may be used and until when. As
 * ISignable, its signature covers every other property, including those of ResponseBase.
 */
using Alnolix.Authorization.UserApplicationsApiModel.App;
using System;
using System.Collections.Generic;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class CanUseResponse : ResponseBase, ISignable
    {
        public bool CanUseApplication { get; set; }
        public DateTimeOffset? CanUseUntil { get; set; }

        public Dictionary<Guid, bool> CanUseAddon { get; set; } = new Dictionary<Guid, bool>();

        public string Signature { get; set; }
    }
}
