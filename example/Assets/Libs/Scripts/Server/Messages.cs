/*
 * Messages a player takes from its client, and the score report it sends the board.
 */
using LORVIBEX.ServerObjects;

public class SetName : ServerObjectMessage { public string name; }
public class AddPoints : ServerObjectMessage { public int amount; }
public class ScoreReport : ServerObjectMessage { public string player; public int points; }
