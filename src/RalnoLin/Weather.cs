using UnityEngine;

namespace RalnoLin
{
    /// <summary>
    /// Atmosphere. Spells of rain come and go over time, and some of them are storms with lightning
    /// followed by thunder. It also tracks whether the player is open to the sky and standing somewhere cold.
    /// </summary>
    public static class Weather
    {
        /// <summary>How much of a downpour there is right now, 0 to 1.</summary>
        public static float Intensity;
        public static bool Raining => Intensity > 0.2f;
        public static bool Storm;
        public static float Flash;

        /// <summary>True when the player's eyes are open to the sky.</summary>
        public static bool Exposed;
        public static bool Cold;     // temperature where the player stands is low
        static float target;
        static float timer = 300f;    // start spell in about five minutes
        static float lightningT = 10f;
        static float exposeT;
        static float thunderIn = -1f;

        public static void Reset()
        {
            Intensity = 0;
            target = 0;
            Storm = false;
            Flash = 0;
            thunderIn = -1;
            // No rain for a good while when a world opens.
            timer = Random.Range(600f, 1200f);
            lightningT = Random.Range(6f, 20f);
        }

        /// <summary>Set rain directly and stop the spell timer.</summary>
        public static void Force(float intensity, bool storm)
        {
            Intensity = intensity;
            target = intensity;
            Storm = storm;
            timer = 9999f;
        }

        public static void Tick(float dt, Game g)
        {
            // Other dimensions stay clear.
            if (g.CurrentDimension != Dim.Overworld)
            {
                target = 0;
                Intensity = Mathf.MoveTowards(Intensity, 0, dt / 4f);
                Flash = 0;
                return;
            }

            if (timer < 9000f)
            {
                timer -= dt;
                if (timer <= 0f)
                {
                    if (target > 0f)
                    {
                        target = 0f;
                        Storm = false;
                        timer = Random.Range(900f, 1800f); // fifteen to thirty minutes between spells
                    }
                    else
                    {
                        target = Random.Range(0.45f, 0.9f);
                        Storm = Random.value < 0.2f;
                        timer = Random.Range(100f, 240f);
                    }
                }
            }
            Intensity = Mathf.MoveTowards(Intensity, target, dt / 25f);

            exposeT -= dt;
            if (exposeT <= 0f && g.player != null && g.world != null)
            {
                exposeT = 0.25f;
                int wx = Mathf.FloorToInt(g.player.pos.x), wz = Mathf.FloorToInt(g.player.pos.z);
                int eye = Mathf.FloorToInt(g.player.pos.y + 1.8f);
                Exposed = g.world.SkyOpen(wx, eye, wz);
                Cold = WorldGen.Temperature(wx, wz) < 0.36f;
            }

            // Lightning and the thunder that follows it.
            Flash = Mathf.MoveTowards(Flash, 0, dt * 2.2f);
            if (Storm && Intensity > 0.5f)
            {
                lightningT -= dt;
                if (lightningT <= 0f)
                {
                    lightningT = Random.Range(7f, 24f);
                    Flash = 1f;
                    thunderIn = Random.Range(0.4f, 3.2f);
                }
            }
            if (thunderIn >= 0f)
            {
                thunderIn -= dt;
                if (thunderIn < 0f)
                    g.audio.Play2D("thunder", Exposed ? 0.9f : 0.5f, Random.Range(0.85f, 1.1f));
            }
        }
    }
}
