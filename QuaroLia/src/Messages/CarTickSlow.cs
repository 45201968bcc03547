/*
 * Plain holder for a car's index, fuel and gap time, with no wire format of its own.
 */
using Zalnovia.Core.UDP;
using System;

namespace QuaroLia.Messages
{
    public class CarTickSlow
    {
        public CarTickSlow(){ }
        public byte Index;
        public UInt16 Fuel;
        public float GapTime;
    };
}
