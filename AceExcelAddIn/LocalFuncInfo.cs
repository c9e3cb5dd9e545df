/*
 * Describes a function call by name, argument strings and a result value. Static helpers pick out
 * the two names handled locally and join arguments into one string.
 */
using System;

namespace JalnoVan
{
    public class LocalFuncInfo
    {
        public LocalFuncInfo()
        {

        }

        /// <summary>
        /// Stores the given array itself as Args; Value stays null until it is set.
        /// </summary>
        public LocalFuncInfo(string name, string[] args)
        {
            this.FuncName = name;
            this.Args = args;
        }

        public string FuncName
        {
            set;
            get;
        }

        public object Value
        {
            set;
            get;
        }

        public string[] Args
        {
            set;
            get;
        }

        /// <summary>
        /// Only "norvano" and "acexll", in any case, are handled locally.
        /// </summary>
        public static bool IsLocalFunc(string func)
        {
            if (string.IsNullOrEmpty(func))
                return false;
            switch (func.ToLower())
            {
                case "norvano":
                    return true;
                case "acexll":
                    return true;

            }
            return false;
        }

        /// <summary>
        /// Appends a comma after every element, so {"a","b"} gives "a,b," and an empty array gives
        /// an empty string.
        /// </summary>
        public static string ArrayToString(string[] ary)
        {
            string ret = "";
            for (int i = 0; i < ary.Length; i++)
            {
                ret = ret + ary[i] +",";
            }

            return ret;
        }

    }
}
