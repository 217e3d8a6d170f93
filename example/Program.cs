/*
 * The example: starts the game with the plug-in loaded, plays a run with a custom setup, then holds
 * the restart key past HoldSeconds and waits for the new run. Exit status 0 when the new run has
 * the same setup as the first.
 */
using System;
using Peglin.ClassSystem;
using PeglinQuickRestart.Example;
using Relics;
using UnityEngine;

Player.StartGame();
Console.WriteLine("Main menu: Mage, Cruciball 3, seed EXAMPLE42, orbs FireOrb IceOrb BombOrb, relic LUCKY_COIN; pressing Play.");
Player.PlayRun(Class.Mage, 3, "EXAMPLE42", new[] { "FireOrb", "IceOrb", "BombOrb" }, new[] { RelicEffect.LUCKY_COIN });
var first = Player.RunSetup();
Console.WriteLine("First run: " + first);

Player.Wait(1f);
var firstRun = UnityEngine.Object.FindObjectOfType<GameInit>();
Console.WriteLine("Holding X for 2 seconds.");
Player.Hold(KeyCode.X, 2f);
var restarted = Player.UntilNewRun(firstRun);

var second = Player.RunSetup();
Console.WriteLine("First run: " + first);
Console.WriteLine("New run:   " + (restarted ? second : "none started"));
var same = restarted && second == first;
Console.WriteLine(same ? "Same setup." : "Not the same setup.");
return same ? 0 : 1;
