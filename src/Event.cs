/*
 * Holds a named event with an optional source object and a string-keyed parameter table that is
 * created on first use; all fields can be changed after construction.
 */
using System;
using System.Collections;

namespace taurus.client
{
    public class Event
    {
        protected Object target;
        protected String name;
        /// <summary>
        /// Stays null until the first setParameter call, so events without parameters allocate no
        /// table.
        /// </summary>
        protected Hashtable paramMap;

        public Event(String name)
        {
            this.name = name;
        }
        public Event(String name, Object source)
        {
            target = source;
            this.name = name;

        }

        public Object getTarget()
        {
            return target;
        }

        public String getName()
        {
            return name;
        }

        public void setTarget(Object target)
        {
            this.target = target;
        }

        public void setName(String name)
        {
            this.name = name;
        }

        public Object getParameter(String key)
        {
            // A missing table or a null key returns null instead of throwing; an absent key also
            // returns null.
            if (paramMap == null || key == null)
            {
                return null;
            }
            return paramMap[key];
        }

        public void setParameter(String key, Object value)
        {
            if (paramMap == null)
            {
                paramMap = new Hashtable();
            }
            // Assigning an existing key replaces its earlier value.
            paramMap[key] = value;
        }

        public override String ToString()
        {
            // Null fields appear as empty text in the concatenation.
            return "Event { Name:" + name + ", Source: " + target + ", Params: " + paramMap + " }";
        }

    }
}
