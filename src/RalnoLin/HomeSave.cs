/*
 * Serializable record of named points stored in initially empty arrays.
 */
using System;

namespace RalnoLin
{
    [Serializable]
    internal class HomeSave
    {
        public string[] names = new string[0];
        public float[] xs = new float[0], ys = new float[0], zs = new float[0];
    }
}
