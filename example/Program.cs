using System;
using System.IO;
using Example;
using MelonLoader;
using UnityEngine;

// Starts the mod as MelonLoader would, loads one level, and has the left hand grab the enemy's
// head and slam it into the wall until the head breaks. The log is the mod's own.
MelonMod mod = Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "HeadBreakerMod.dll"));
Level level = new Level(mod);
Enemy enemy = level.FirstEnemy;

// A fixed seed makes the run repeatable.
UnityEngine.Random.InitState(2);
level.LeftHand.GrabbedTarget = enemy.HeadGrab;
level.Step(25);

Rigidbody[] held = { level.LeftHandRb, enemy.HeadRb };
Vector3 swing = new Vector3(8.0f, 0.0f, 0.0f);
Vector3 pullBack = new Vector3(-4.0f, 0.0f, 0.0f);
// Draws the head back from x = 0.5 to 0.26, where each swing starts.
for (int i = 0; i < 3; i++) level.Move(pullBack, held);
level.Move(Vector3.zero, held);
for (int smash = 1; smash <= 5 && !enemy.HeadSlice.fractured; smash++)
{
    // Swings the head 0.64 m into the wall, which stops it 0.1 m from the head's centre, then
    // draws it back.
    for (int i = 0; i < 4; i++) level.Move(swing, held);
    level.Move(Vector3.zero, held);
    for (int i = 0; i < 8; i++) level.Move(pullBack, held);
    level.Move(Vector3.zero, held);
}

Console.WriteLine($"Head fractured: {enemy.HeadSlice.fractured}, dismembered region: {enemy.Health.lastDismemberRegion ?? "none"}");
