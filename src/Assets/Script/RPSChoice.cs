/*
 * Rock-paper-scissors choice, with None as the zero default.
 */
using UnityEngine;

public enum RPSChoice
{
    None,
    Rock,
    Paper,
    Scissors
}
