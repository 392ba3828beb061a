/*
 * Supplies one fixed Polish-language message that names the discount code 'HAKIER'.
 */
namespace lanneren
{
    public class SourceCode
    {
        public string SourceCode1()
        {
            return "Wpisz kod 'HAKIER' na stronie i masz -30% zniżki za zdolności";
        }
        
    }

}
