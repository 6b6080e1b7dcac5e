/*
 * Keeps a static list of Timer3 instances and runs them from actionTimer. Other threads change the
 * list only indirectly: each *2 method sets a volatile request flag and spins until actionTimer
 * services the request and clears the flag. As a result, adding, stopping, restoring and disposing
 * timers all happen on the thread that calls actionTimer. Pausing saves each timer's Enabled state
 * before stopping it, and resuming restores that saved state.
 */
using System;

using System.Collections.Generic;

using Microsoft.Xna.Framework;



namespace Xbox360Game1

{

    public static class Timer2
    {

        /// <summary>
        /// ourStuff is a struct, so an entry read from the list is a copy. The pause and resume
        /// loops write the changed copy back with ourTimers[i] = entry, otherwise the change would
        /// be lost.
        /// </summary>
        private struct ourStuff

        {public Timer3 theTimer;

            public bool enabled;

            /// <summary>
            /// enabled starts false and later holds the Enabled state that TimerPause saved.
            /// </summary>
            public ourStuff(int interval)

            {theTimer = new Timer3(interval);

                enabled = false;}}



        private static List<ourStuff> ourTimers = new List<ourStuff>();

        /// <summary>
        /// Holds the last exception caught by actionTimer. Later successful calls do not clear it.
        /// </summary>
        public static Exception exc = null;

        public static Timer3 ourTimer;



        /// <summary>
        /// volatile makes each spin loop reread its flag, so the loop sees actionTimer clear it
        /// from another thread.
        /// </summary>
        private static volatile bool get = false;

        private static volatile bool pause = false;

        private static volatile bool resume = false;

        private static volatile bool kill = false;


        private static Timer3 theTimer;

        private static int theTime = 0;


        /// <summary>
        /// This is true only while a timer's doStuff runs inside actionTimer. The catch resets it
        /// if that call throws.
        /// </summary>
        public static volatile bool threadSwitch = false;



        /// <summary>
        /// Call once per frame. After the timers have run, each request flag set by a *2 method is
        /// serviced through the plain method and cleared, even while no timer exists.
        /// </summary>
        public static void actionTimer(GameTime gameTime)
        {
            try
            {
                for (int i = 0; i < ourTimers.Count; i++)
                {
                    threadSwitch = true;
                    // A timer is skipped while it is disabled, while its sender2 is null, or while
                    // profile.isPaused is set.
                    if (ourTimers[i].theTimer.Enabled && ourTimers[i].theTimer.sender2 != null && !profile.isPaused)
                        ourTimers[i].theTimer.doStuff(gameTime);
                    threadSwitch = false;
                }

                if (get)
                {
                    theTimer = TimerGet(theTime);
                    get = false;
                }

                if (pause)
                {
                    TimerPause();
                    pause = false;
                }

                if (resume)
                {
                    TimerResume();
                    resume = false;
                }


                if (kill)
                {
                    TimerKill();
                    kill = false;
                }
            }
            catch (Exception e)
            {
                // The exception is stored instead of rethrown. Any request flags not yet reached
                // stay set, so their waiting *2 callers keep spinning until a later call services
                // them.
                exc = e;
                threadSwitch = false;
            }
            
        }



        public static Timer3 TimerGet2(int interval)

        {theTime = interval;

            get = true;

            // This must be called from a thread other than the one calling actionTimer, or the
            // loop never ends. Once the flag clears, theTimer holds the timer created for this
            // request.
            while (get) { }

            return theTimer;}

        public static Timer3 TimerGet(int interval)
        {
            ourTimers.Add(new ourStuff(interval));
            return ourTimers[ourTimers.Count - 1].theTimer;
        }

     
        public static void TimerPause2()

        {pause = true;

            while (pause) { }}

        public static void TimerPause()
        {
            try
            {
                for (int i=0; i < ourTimers.Count; i++)
                {
                    ourStuff entry = ourTimers[i];
                    // The Enabled state is saved before Stop so that TimerResume can restore it. A
                    // timer that was already off stays off after a resume.
                    entry.enabled = ourTimers[i].theTimer.Enabled;
                    entry.theTimer.Stop();
                    ourTimers[i] = entry;
                }
            }
            catch { }
        }

       
        public static void TimerResume2()

        { resume = true;

            while (resume) { }}

        public static void TimerResume()
        {
            try
            {
                for (int i = 0; i < ourTimers.Count; i++)
                {
                    ourStuff entry = ourTimers[i];
                    entry.theTimer.Enabled = entry.enabled;
                    ourTimers[i] = entry;
                }
            }
            catch { }
        }


       
        public static void TimerKill2()

        { kill = true;

            while (kill) { }}

        public static void TimerKill()
        {
            try
            {
                // Walking the list backward keeps RemoveAt from shifting entries that have not
                // been visited yet.
                for (int i = ourTimers.Count-1; i >= 0; i--)
                {
                    ourTimers[i].theTimer.Dispose();
                    ourTimers.RemoveAt(i);
                }
            }
            catch { }
        }
    }

}
