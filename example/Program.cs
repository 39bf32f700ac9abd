// Example host: plays Unity's part for the battle scene in a console. It builds the scene, lets one
// second pass, then reads one command a line from standard input and prints one status line after
// each.
using System;
using Code.Example;

var scene = new ExampleScene();
scene.Step(ExampleScene.FramesPerSecond);
Console.WriteLine(scene.Status());

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine(scene.Execute(line));
}
