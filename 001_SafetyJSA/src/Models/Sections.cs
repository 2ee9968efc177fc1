/*
 * Seven sections numbered from 1, so default zero names none.
 */
namespace SafetyJSA.Models;

public enum Sections
{
    Header = 1,
    Tasks = 2,
    TrainingPPE = 3,
    Chemical = 4,
    Photos = 5,
    Attendees = 6,
    Footer = 7
}
