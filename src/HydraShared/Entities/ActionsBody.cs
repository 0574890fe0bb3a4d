/*
 * Carries a list of ids, a single action type to apply to them, and a text body.
 */
using System;
using System.Collections.Generic;

namespace HydraShared.Entities
{
    public class ActionsBody
    {
        public List<Guid> Ids { get; set; }
        public ActionType Action { get; set; }
        public string Body { get; set; }
    }
}
