/*
 * A village model asset where Find returns the first non-null model with an exactly matching name,
 * or else throws InvalidOperationException.
 */
using UnityEngine;
using System;

namespace Jalrotec
{
    public sealed class VillageLibrary : ScriptableObject
    {
        public GameObject[] Models;
        public GameObject Find(string name)
        {
            var model=Array.Find(Models,m=>m&&m.name==name);
            if(!model)throw new InvalidOperationException("Missing village module: "+name);
            return model;
        }
    }
}
