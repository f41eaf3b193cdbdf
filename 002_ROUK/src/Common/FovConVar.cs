/*
 * Exposes V1Config.Fov as a console variable whose value lives in the config rather than in the
 * convar. Ensure registers one shared instance through the console's non-public
 * RegisterConVarInternal by reflection. SetString parses, rounds and clamps input into the config,
 * and GetString reads it back.
 */
using System;
using System.Globalization;
using System.Reflection;
using RoR2.ConVar;
using UnityEngine;
using BindingFlags = System.Reflection.BindingFlags;

namespace ROUK.Common
{
	/// <summary>V1's first-person field of view as a console command, stored in the config.</summary>
	internal class FovConVar : BaseConVar
	{
		public const string Name = "rouk_v1_fov";
		public const float Min = 60f, Max = 160f;

		static FovConVar instance;
		FovConVar() : base(Name, ConVarFlags.None, "90", "V1's first-person field of view.") { }

		public static void Ensure()
		{
			var con = RoR2.Console.instance;
			// Returns when no console exists yet or the name is already registered, so repeated
			// calls add the variable once.
			if (!con || con.FindConVar(Name) != null)
				return;
			try
			{
				typeof(RoR2.Console).GetMethod("RegisterConVarInternal",
					BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(con, new object[] { instance ?? (instance = new FovConVar()) });
			}
			catch (Exception e) { Plugin.Log.LogWarning($"ROUK: couldn't add the FOV setting: {e.Message}"); }
		}

		public override void SetString(string newValue)
		{
			if (!float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
				return;
			// For example, "95.6" stores 96 and "200" stores 160; text that doesn't parse returns
			// without a change.
			V1Config.Fov.Value = Mathf.Clamp(Mathf.Round(v), Min, Max);
		}

		public override string GetString() => V1Config.Fov.Value.ToString(CultureInfo.InvariantCulture);
	}
}
