/*
 * Response with an optional session id and its status; an unset SessionStatus reads as Active.
 */
using System;

namespace Alnolix.Authorization.UserApplicationsApiModel
{
    public class SessionResponse : ResponseBase
    {
        public Guid? SessionId { get; set; }
        public SessionStatuses SessionStatus { get; set; }
    }
}
