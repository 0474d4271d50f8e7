namespace App.Dto
{
    /// <summary>
    /// Modelo del Json usado en las APIs internas de la app
    /// </summary>
    public class DisplaySettingsDto
    {        
        public int DisplayNumber { get; set; }
        //Estado de touchscreen en PV (1-Activo 0-Inactivo)
        public string? DTouchScreenStatus { get; set; }
        public int? DBrightness { get; set; }
        public int? DBacklightLevel { get; set; }
        public decimal? DGammaValue { get; set; }
        public int? DRedColorBalance { get; set; }
        public int? DGreenColorBalance { get; set; }
        public int? DBlueColorBalance { get; set; }
    }
}
