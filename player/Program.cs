/*
 * Runs each line of standard input as a command on one scene, then prints the screen, even after a
 * failed command.
 */
using System;

var scene = new Scene();
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        scene.Run(line);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"cannot run \"{line}\": {e.Message}");
    }
    Console.WriteLine(scene.Screen());
}
