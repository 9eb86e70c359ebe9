/*
 * Plain holder of an indicator's timing: start and end times plus total and elapsed durations
 * stored as integers. It has no logic, and nothing here keeps the four values consistent; each
 * stays at its default until a caller sets it.
 */
using System;
using UnityEngine;
using Princess.Game.Player;

namespace Princess.Game.World.Module
{

    public class IndicatorData{

        private DateTime indicatorStartTime;
        private DateTime indicatorEndTime;

        private int indicatorTotalTime;
        private int elapsedIndicatorTime;

        public IndicatorData()
        {}

        public int IndicatorTotalTime
        {
            get{ return indicatorTotalTime; }
            set{ indicatorTotalTime = value; }
        }

        public int ElapsedIndicatorTime
        {
            get{ return elapsedIndicatorTime; }
            set{ elapsedIndicatorTime = value; }
        }

        public DateTime IndicatorStartTime
        {
            get{ return indicatorStartTime; }
            set{ indicatorStartTime = value; }
        }

        public DateTime IndicatorEndTime
        {
            get{ return indicatorEndTime; }
            set{ indicatorEndTime = value; }
        }
    }
}
