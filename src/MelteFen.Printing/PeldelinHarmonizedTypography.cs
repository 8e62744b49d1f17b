/*
 * Fixed height and width pairs for each text element of the harmonized label. They run from the
 * dominant voice pick (66 by 37) down to the demo text (12 by 6).
 */
namespace MelteFen.Printing;

public static class PeldelinHarmonizedTypography
{
    public const int Gs1HriHeight = 24;
    public const int Gs1HriWidth = 22;
    /// <summary>
    /// This minimum width is smaller than the normal width of 22.
    /// </summary>
    public const int Gs1HriMinimumWidth = 18;
    public const int CommodityHeight = 44;
    public const int CommodityWidth = 32;
    public const int PackHeight = 34;
    public const int PackWidth = 25;
    public const int OriginHeight = 38;
    public const int OriginWidth = 25;
    public const int ResponsiblePartyHeight = 34;
    public const int ResponsiblePartyWidth = 20;
    /// <summary>
    /// Responsible-party sizes step down from 34/20 to 32/18, then to heights of 28 and 21. The
    /// long and compact heights have no width of their own, and the minimum width is 15.
    /// </summary>
    public const int ResponsiblePartyMediumHeight = 32;
    public const int ResponsiblePartyMediumWidth = 18;
    public const int ResponsiblePartyLongHeight = 28;
    public const int ResponsiblePartyMinimumWidth = 15;
    public const int ResponsiblePartyCompactHeight = 21;
    public const int GradeHeight = 18;
    public const int GradeWidth = 14;
    public const int DateCaptionHeight = 22;
    public const int DateCaptionWidth = 14;
    public const int DateValueHeight = 38;
    public const int DateValueWidth = 28;
    public const int VoiceSmallHeight = 38;
    public const int VoiceSmallWidth = 23;
    public const int VoiceDominantHeight = 66;
    public const int VoiceDominantWidth = 37;
    public const int PluHeight = 30;
    public const int PluWidth = 21;
    public const int DemoHeight = 12;
    public const int DemoWidth = 6;
}
