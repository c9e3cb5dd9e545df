/*
 * Contract for an object that gives a field's value and a comparer by field name.
 */
using System;

using System.Collections.Generic;
using System.Collections;


namespace Lanralin.Core
{
    public interface IExpNodeDataField
    {
        Object GetData(Field field);
        IComparer GetComparer(String field);
    }

}
