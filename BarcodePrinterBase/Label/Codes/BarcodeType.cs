/*
 * Lists the barcode symbologies and variants that a barcode element carries in its Type property.
 * Each member has an explicit number, 0 to 32 in declared order, so a member keeps its number when
 * members are moved or added. A new member needs its own unused number, or two names share one
 * value.
 */
namespace BarcodePrinterBase.Label.Codes
{
	/// <summary>
	/// Barcode types.
	/// </summary>
	public enum BarcodeType
	{
		Code_39_std_or_extended = 0,
		Code_39_with_check_digit = 1,
		Code_93 = 2,
		Code_128_UCC_Serial_Shipping_Container_Code = 3,
		Code_128_auto_A_B_C_modes = 4,
		Code_128_mode_A = 5,
		Code_128_mode_B = 6,
		Code_128_mode_C = 7,
		Code_128_with_Deutsche_Post_check_digit = 8,
		Codabar = 9,
		EAN8 = 10,
		EAN8_2_digit_addon = 11,
		EAN8_5_digit_addon = 12,
		EAN13 = 13,
		EAN13_2_digit_addon = 14,
		EAN13_5_digit_addon = 15,
		German_Post_Code = 16,
		Interleaved_2_of_5 = 17,
		Interleaved_2_of_5_with_mod_10_check_digit = 18,
		Interleaved_2_of_5_with_human_readable_check_digit = 19,
		Postnet_5_9_11_13_digit = 20,
		Planet_11_13_digit = 21,
		Japanese_Postnet = 22,
		UCC_EAN_128 = 23,
		UPC_A = 24,
		UPC_A_2_digit_addon = 25,
		UPC_A_5_digit_addon = 26,
		UPC_E = 27,
		UPC_E_2_digit_addon = 28,
		UPC_E_5_digit_addon = 29,
		UPC_Interleaved_2_of_5 = 30,
		Plessey_MSI1_with_mod_10_check_digit = 31,
		MSI3_with_mod_10_check_digit = 32
	}
}
