namespace Galnenex.Agent.Core.Interfaces;

/// <summary>
/// Value is typed object, so readers must test its runtime type against the Action requested before
/// casting. Record equality on Value uses that object's own Equals, so two answers holding equal
/// but separate lists compare unequal.
/// </summary>
public sealed record AiAnswer(
    string Model,                               // używany model
    object Value                                // może zawierać m.in.
                                                // dla:
                                                // - opisu Search/Cut to: string 
                                                // - opisu Process to: string Value 
                                                // - kategoryzacji to: IReadOnlyList<KeyValuePair<string, float>> Probabilities 
                                                // - argumenty do wypełnienia tabeli to: IReadOnlyList<AiForm>
                                                // - przedstawienie obrazka:
                                                // - jeśli to Texleri to string 
                                                // - jeśli to Bounding Boxex to: IReadOnlyList<AiBBox>
                                                // - jeśli to Keypointsi to: IReadOnlyList<AiKeypoint>

);
