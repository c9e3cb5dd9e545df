/*
 * One name/value pair read from a prop element of the curve file.
 */
using System;

namespace Lanralin.Core.Curve
{
    public class CurveProp
    {
        public CurveProp()
        {
            Id = String.Empty;
            Value = 0;
        }

        public string Id;
        public double Value;
    }
}
