/*
 * A process-wide static list of event groups that starts empty.
 */
using System.Collections.Generic;

namespace YearlyTimerSetup
{
    public static class Globals
    {
        public static List<EventGroup> EventGroups {get;set;} = new List<EventGroup>();
    }
}
