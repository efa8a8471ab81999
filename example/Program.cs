/*
 * Starts the example from the command line, giving the same arguments to the constructor and to
 * DefaultMain.
 */
using Example;

await new ExampleMain(args).DefaultMain(args);
