// STAND-IN for the hidden-string tables (owner's rule, shared/NOTES.md).
// Each accessor returns its own opaque token; no text is decoded or guessed here.
namespace App.Text
{
    public static class StringTable
    {
        public static string GetString0() => "StringTable_GetString0";
        public static string GetString15() => "StringTable_GetString15";
        public static string GetString35() => "StringTable_GetString35";
        public static string GetString36() => "StringTable_GetString36";
        public static string GetString37() => "StringTable_GetString37";
        public static string GetString38() => "StringTable_GetString38";
        public static string GetString39() => "StringTable_GetString39";
        public static string GetString40() => "StringTable_GetString40";
        public static string GetString41() => "StringTable_GetString41";
        public static string GetString58() => "StringTable_GetString58";
        public static string GetString60() => "StringTable_GetString60";
        public static string GetString93() => "StringTable_GetString93";
        public static string GetString94() => "StringTable_GetString94";
        public static string GetString95() => "StringTable_GetString95";
        public static string GetString96() => "StringTable_GetString96";
        public static string GetString97() => "StringTable_GetString97";
        public static string GetString98() => "StringTable_GetString98";
        public static string GetString101() => "StringTable_GetString101";
        public static string GetString102() => "StringTable_GetString102";
        public static string GetString103() => "StringTable_GetString103";
        public static string GetString104() => "StringTable_GetString104";
        public static string GetString105() => "StringTable_GetString105";
        public static string GetString106() => "StringTable_GetString106";
        public static string GetString107() => "StringTable_GetString107";
        public static string GetString108() => "StringTable_GetString108";
        public static string GetString109() => "StringTable_GetString109";
        public static string GetString110() => "StringTable_GetString110";
        public static string GetString114() => "StringTable_GetString114";
        public static string GetString118() => "StringTable_GetString118";
        public static string GetString125() => "StringTable_GetString125";
        public static string GetString130() => "StringTable_GetString130";
        public static string GetString131() => "StringTable_GetString131";
        public static string GetString132() => "StringTable_GetString132";
        public static string GetString133() => "StringTable_GetString133";
        public static string GetString134() => "StringTable_GetString134";
        public static string GetString135() => "StringTable_GetString135";
        public static string GetString136() => "StringTable_GetString136";
        public static string GetString137() => "StringTable_GetString137";
        public static string GetString138() => "StringTable_GetString138";
        public static string GetString146() => "StringTable_GetString146";
        public static string GetString147() => "StringTable_GetString147";
        public static string GetString151() => "StringTable_GetString151";
        public static string GetString156() => "StringTable_GetString156";
        public static string GetString157() => "StringTable_GetString157";
        public static string GetString164() => "StringTable_GetString164";
        public static string GetString165() => "StringTable_GetString165";
        public static string GetString166() => "StringTable_GetString166";
        public static string GetString167() => "StringTable_GetString167";
        public static string GetString168() => "StringTable_GetString168";
        public static string GetString170() => "StringTable_GetString170";
        public static string GetString171() => "StringTable_GetString171";
        public static string GetString172() => "StringTable_GetString172";
        public static string GetString173() => "StringTable_GetString173";
        public static string GetString174() => "StringTable_GetString174";
        public static string GetString175() => "StringTable_GetString175";
        public static string GetString176() => "StringTable_GetString176";
        public static string GetString177() => "StringTable_GetString177";
        public static string GetString178() => "StringTable_GetString178";
        public static string GetString179() => "StringTable_GetString179";
        public static string GetString180() => "StringTable_GetString180";
        public static string GetString181() => "StringTable_GetString181";
        public static string GetString182() => "StringTable_GetString182";
        public static string GetString183() => "StringTable_GetString183";
        public static string GetString184() => "StringTable_GetString184";
        public static string GetString185() => "StringTable_GetString185";
        public static string GetString194() => "StringTable_GetString194";
        public static string GetString195() => "StringTable_GetString195";
        public static string GetString196() => "StringTable_GetString196";
        public static string GetString197() => "StringTable_GetString197";
        public static string GetString198() => "StringTable_GetString198";
        public static string GetString199() => "StringTable_GetString199";
        public static string GetString200() => "StringTable_GetString200";
        public static string GetString201() => "StringTable_GetString201";
        public static string GetString202() => "StringTable_GetString202";
        public static string GetString203() => "StringTable_GetString203";
        public static string GetString204() => "StringTable_GetString204";
        public static string GetString205() => "StringTable_GetString205";
        public static string GetString206() => "StringTable_GetString206";
        public static string GetString207() => "StringTable_GetString207";
        public static string GetString208() => "StringTable_GetString208";
        public static string GetString209() => "StringTable_GetString209";
        public static string GetString210() => "StringTable_GetString210";
        public static string GetString211() => "StringTable_GetString211";
        public static string GetString212() => "StringTable_GetString212";
        public static string GetString213() => "StringTable_GetString213";
        public static string GetString214() => "StringTable_GetString214";
        public static string GetString215() => "StringTable_GetString215";
        public static string GetString216() => "StringTable_GetString216";
        public static string GetString217() => "StringTable_GetString217";
        public static string GetString218() => "StringTable_GetString218";
        public static string GetString219() => "StringTable_GetString219";
        public static string GetString220() => "StringTable_GetString220";
        public static string GetString221() => "StringTable_GetString221";
        public static string GetString222() => "StringTable_GetString222";
        public static string GetString223() => "StringTable_GetString223";
        public static string GetString224() => "StringTable_GetString224";
        public static string GetString225() => "StringTable_GetString225";
        public static string GetString226() => "StringTable_GetString226";
        public static string GetString227() => "StringTable_GetString227";
        public static string GetString228() => "StringTable_GetString228";
        public static string GetString229() => "StringTable_GetString229";
        public static string GetString230() => "StringTable_GetString230";
        public static string GetString231() => "StringTable_GetString231";
        public static string GetString232() => "StringTable_GetString232";
        public static string GetString233() => "StringTable_GetString233";
        public static string GetString234() => "StringTable_GetString234";
        public static string GetString235() => "StringTable_GetString235";
        public static string GetString236() => "StringTable_GetString236";
        public static string GetString237() => "StringTable_GetString237";
        public static string GetString247() => "StringTable_GetString247";
        public static string GetString248() => "StringTable_GetString248";
        public static string GetString249() => "StringTable_GetString249";
        public static string GetString250() => "StringTable_GetString250";
        public static string GetString251() => "StringTable_GetString251";
        public static string GetString260() => "StringTable_GetString260";
        public static string GetString261() => "StringTable_GetString261";
        public static string GetString274() => "StringTable_GetString274";
        public static string GetString275() => "StringTable_GetString275";
        public static string GetString276() => "StringTable_GetString276";
        public static string GetString277() => "StringTable_GetString277";
        public static string GetString278() => "StringTable_GetString278";
        public static string GetString279() => "StringTable_GetString279";
        public static string GetString280() => "StringTable_GetString280";
        public static string GetString281() => "StringTable_GetString281";
        public static string GetString282() => "StringTable_GetString282";
        public static string GetString283() => "StringTable_GetString283";
        public static string GetString284() => "StringTable_GetString284";
        public static string GetString285() => "StringTable_GetString285";
        public static string GetString286() => "StringTable_GetString286";
        public static string GetString287() => "StringTable_GetString287";
        public static string GetString288() => "StringTable_GetString288";
        public static string GetString289() => "StringTable_GetString289";
        public static string GetString290() => "StringTable_GetString290";
        public static string GetString291() => "StringTable_GetString291";
        public static string GetString292() => "StringTable_GetString292";
        public static string GetString293() => "StringTable_GetString293";
        public static string GetString294() => "StringTable_GetString294";
        public static string GetString295() => "StringTable_GetString295";
        public static string GetString296() => "StringTable_GetString296";
        public static string GetString297() => "StringTable_GetString297";
        public static string GetString298() => "StringTable_GetString298";
        public static string GetString299() => "StringTable_GetString299";
        public static string GetString300() => "StringTable_GetString300";
        public static string GetString301() => "StringTable_GetString301";
        public static string GetString302() => "StringTable_GetString302";
        public static string GetString303() => "StringTable_GetString303";
        public static string GetString304() => "StringTable_GetString304";
        public static string GetString305() => "StringTable_GetString305";
        public static string GetString306() => "StringTable_GetString306";
        public static string GetString307() => "StringTable_GetString307";
        public static string GetString308() => "StringTable_GetString308";
        public static string GetString309() => "StringTable_GetString309";
        public static string GetString310() => "StringTable_GetString310";
        public static string GetString311() => "StringTable_GetString311";
        public static string GetString312() => "StringTable_GetString312";
        public static string GetString332() => "StringTable_GetString332";
        public static string GetString333() => "StringTable_GetString333";
        public static string GetString334() => "StringTable_GetString334";
        public static string GetString340() => "StringTable_GetString340";
        public static string GetString341() => "StringTable_GetString341";
        public static string GetString342() => "StringTable_GetString342";
        public static string GetString343() => "StringTable_GetString343";
        public static string GetString344() => "StringTable_GetString344";
        public static string GetString345() => "StringTable_GetString345";
        public static string GetString346() => "StringTable_GetString346";
        public static string GetString347() => "StringTable_GetString347";
        public static string GetString348() => "StringTable_GetString348";
        public static string GetString349() => "StringTable_GetString349";
        public static string GetString350() => "StringTable_GetString350";
        public static string GetString351() => "StringTable_GetString351";
        public static string GetString352() => "StringTable_GetString352";
        public static string GetString353() => "StringTable_GetString353";
        public static string GetString354() => "StringTable_GetString354";
        public static string GetString355() => "StringTable_GetString355";
        public static string GetString356() => "StringTable_GetString356";
        public static string GetString357() => "StringTable_GetString357";
        public static string GetString358() => "StringTable_GetString358";
        public static string GetString359() => "StringTable_GetString359";
        public static string GetString362() => "StringTable_GetString362";
        public static string GetString363() => "StringTable_GetString363";
        public static string GetString364() => "StringTable_GetString364";
        public static string GetString365() => "StringTable_GetString365";
        public static string GetString366() => "StringTable_GetString366";
        public static string GetString367() => "StringTable_GetString367";
        public static string GetString368() => "StringTable_GetString368";
        public static string GetString369() => "StringTable_GetString369";
        public static string GetString370() => "StringTable_GetString370";
        public static string GetString371() => "StringTable_GetString371";
        public static string GetString372() => "StringTable_GetString372";
    }
}

namespace gk
{
    public static class hl
    {
        public static string A() => "gk_hl_A";
        public static string B() => "gk_hl_B";
        public static string BB() => "gk_hl_BB";
        public static string BR() => "gk_hl_BR";
        public static string Ba() => "gk_hl_Ba";
        public static string C() => "gk_hl_C";
        public static string CW() => "gk_hl_CW";
        public static string CX() => "gk_hl_CX";
        public static string CY() => "gk_hl_CY";
        public static string CZ() => "gk_hl_CZ";
        public static string Cr() => "gk_hl_Cr";
        public static string Cv() => "gk_hl_Cv";
        public static string Cw() => "gk_hl_Cw";
        public static string Cx() => "gk_hl_Cx";
        public static string Cy() => "gk_hl_Cy";
        public static string Cz() => "gk_hl_Cz";
        public static string D() => "gk_hl_D";
        public static string FS() => "gk_hl_FS";
        public static string FT() => "gk_hl_FT";
        public static string FU() => "gk_hl_FU";
        public static string FV() => "gk_hl_FV";
        public static string FW() => "gk_hl_FW";
        public static string FX() => "gk_hl_FX";
        public static string FY() => "gk_hl_FY";
        public static string FZ() => "gk_hl_FZ";
        public static string Fr() => "gk_hl_Fr";
        public static string Fs() => "gk_hl_Fs";
        public static string Ft() => "gk_hl_Ft";
        public static string Fu() => "gk_hl_Fu";
        public static string Fv() => "gk_hl_Fv";
        public static string Fw() => "gk_hl_Fw";
        public static string Fx() => "gk_hl_Fx";
        public static string Fy() => "gk_hl_Fy";
        public static string a() => "gk_hl_a";
        public static string aw() => "gk_hl_aw";
        public static string b() => "gk_hl_b";
        public static string ba() => "gk_hl_ba";
        public static string c() => "gk_hl_c";
        public static string cA() => "gk_hl_cA";
        public static string cB() => "gk_hl_cB";
        public static string cC() => "gk_hl_cC";
        public static string cD() => "gk_hl_cD";
        public static string cE() => "gk_hl_cE";
        public static string cF() => "gk_hl_cF";
        public static string cG() => "gk_hl_cG";
        public static string cH() => "gk_hl_cH";
        public static string cI() => "gk_hl_cI";
        public static string cJ() => "gk_hl_cJ";
        public static string cK() => "gk_hl_cK";
        public static string ca() => "gk_hl_ca";
        public static string cb() => "gk_hl_cb";
        public static string cc() => "gk_hl_cc";
        public static string cd() => "gk_hl_cd";
        public static string ce() => "gk_hl_ce";
        public static string cf() => "gk_hl_cf";
        public static string cg() => "gk_hl_cg";
        public static string ch() => "gk_hl_ch";
        public static string ci() => "gk_hl_ci";
        public static string cj() => "gk_hl_cj";
        public static string d() => "gk_hl_d";
    }
}

namespace lorvibex.pvt.master_raw.gk
{
    public static class hl
    {
        public static string V() => "master_raw_gk_hl_V";
        public static string dA() => "master_raw_gk_hl_dA";
        public static string eB() => "master_raw_gk_hl_eB";
        public static string eF() => "master_raw_gk_hl_eF";
        public static string eI() => "master_raw_gk_hl_eI";
        public static string eJ() => "master_raw_gk_hl_eJ";
        public static string eK() => "master_raw_gk_hl_eK";
        public static string eL() => "master_raw_gk_hl_eL";
        public static string eM() => "master_raw_gk_hl_eM";
        public static string ed() => "master_raw_gk_hl_ed";
        public static string ee() => "master_raw_gk_hl_ee";
        public static string ef() => "master_raw_gk_hl_ef";
        public static string ei() => "master_raw_gk_hl_ei";
        public static string ej() => "master_raw_gk_hl_ej";
        public static string ek() => "master_raw_gk_hl_ek";
        public static string el() => "master_raw_gk_hl_el";
        public static string em() => "master_raw_gk_hl_em";
    }
}

namespace A
{
    // A hidden step: its stand-in does nothing.
    public static class D
    {
        public static void A() { }
        public static void a() { }
    }
}
