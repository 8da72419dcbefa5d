// The host's part: BepInEx adds the plug-in, the game builds a level, wakes its enemy director,
// finishes generation and spawns Slender Man from his registered setup; then frames run.
using System;
using System.Globalization;
using System.Linq;
using REPOLib.Extensions;
using REPOLib.Modules;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 240f;
const float Step = 1f / 30f;
UnityEngine.Random.InitState(1);

// BepInEx keeps its manager object across levels.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<SlenderMan.Plugin>();
Level.Build();
EnemyDirector director = EnemyDirector.instance;
EnemySetup slender = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
    .First(s => s.TryGetEnemyParent(out EnemyParent p) && p.enemyName == "Slenderman");
Enemies.SpawnEnemy(slender, Vector3.zero, Quaternion.identity);

for (float t = 0f; t < seconds; t += Step) Engine.Frame(Step);
Console.WriteLine($"[Example] {seconds:0} s simulated.");
