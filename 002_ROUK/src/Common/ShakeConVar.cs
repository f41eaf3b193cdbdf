/*
 * Exposes V1Config.ScreenShake as a console variable in the same way as the FOV one. Ensure
 * registers a single instance by reflection once a console exists, and reads and writes go
 * straight to the config.
 */
using System;
using System.Globalization;
using System.Reflection;
using RoR2.ConVar;
using UnityEngine;
using BindingFlags = System.Reflection.BindingFlags;

namespace ROUK.Common
{
	/// <summary>ULTRAKILL's screen shake strength as a console command, same as the FOV one. The config reads 0-100.</summary>
	internal class ShakeConVar : BaseConVar
	{
		public const string Name = "rouk_v1_screenshake";

		static ShakeConVar instance;
		ShakeConVar() : base(Name, ConVarFlags.None, "100", "ULTRAKILL's screen shake, in percent.") { }

		public static void Ensure()
		{
			var con = RoR2.Console.instance;
			if (!con || con.FindConVar(Name) != null)
				return;
			try
			{
				typeof(RoR2.Console).GetMethod("RegisterConVarInternal",
					BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(con, new object[] { instance ?? (instance = new ShakeConVar()) });
			}
			catch (Exception e) { Plugin.Log.LogWarning($"ROUK: couldn't add the screen shake setting: {e.Message}"); }
		}

		public override void SetString(string newValue)
		{
			// Trailing percent signs are stripped, so "50%" and "50" both parse to 50; text that
			// doesn't parse is ignored.
			if (!float.TryParse(newValue.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
				return;
			// Values round to a whole percent and clamp to 0–100, so "130" stores 100 and "-5"
			// stores 0.
			V1Config.ScreenShake.Value = Mathf.Clamp(Mathf.Round(v), 0f, 100f);
		}

		public override string GetString() => V1Config.ScreenShake.Value.ToString(CultureInfo.InvariantCulture);
	}
}
