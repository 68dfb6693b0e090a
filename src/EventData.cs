/*
 * Plain value record of one event: id, title, start, end, all-day flag, place and owner.
 */
using System;

namespace PomeSche
{
    struct EventData
    {
        public string   Id;
        public string   Title;
        public DateTime From;
        public DateTime To;
        public bool     AllDay;
        public string   Where;
        public string   Owner;
    }
}
