/*
 * Extends ResponseBase with a nullable session Guid and status; an unset SessionStatus reads as
 * Active, the enum's zero value.
 */
using System;

namespace Alnolix.Common.Authorization.UserApplicationsApiModel
{
#pragma warning disable CA2227
    public class SessionResponse : ResponseBase
    {
        //
        // Summary:
        //     It's null when SessionStatus is SessionStatuses.NotRequired
        public Guid? SessionId { get; set; }
        public SessionStatuses SessionStatus { get; set; }
    }
#pragma warning restore CA2227
}
