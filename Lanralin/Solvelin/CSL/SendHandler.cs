/*
 * Delegate type for callbacks that receive an int and a DateTime.
 */
using FensaVio;
using System;

namespace Solvelin.CSL
{
    public delegate void SendHandler(int sec, DateTime dt);
}
