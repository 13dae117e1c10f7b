/*
 * Plain classes that Newtonsoft.Json fills from marketplace JSON. The first group takes the
 * payload of a realtime write: a path plus a value that can be a chat or a store session entry.
 * The second group takes the HTTP answers for products and invoices, each wrapped in a Data
 * property. Keys that no property matches are dropped, and properties missing from the JSON stay
 * null or zero.
 */
using Newtonsoft.Json;

namespace ChatBlibliSellerCom.BlibliSellerData
{
    /// <summary>
    /// d.b of a realtime frame: the path and the value written there.
    /// </summary>
    public class BlibliSellerChatRoomsSessionbRecieve
    {
        /// <summary>
        /// The path the write landed at. A reader can tell a chat write from a session write only
        /// by this value, because d has the same type in both cases.
        /// </summary>
        public string p { get; set; }
        /// <summary>
        /// One class holds the fields of both value shapes. For a chat, senderType and chat stay
        /// null. For a session entry, most other fields stay null.
        /// </summary>
        public BlibliSellerChatRoomsSessiond2Recieve d { get; set; }
    }

    /// <summary>
    /// One chat of a room, or a store's session value (senderType and chat).
    /// </summary>
    public class BlibliSellerChatRoomsSessiond2Recieve
    {
        public string chatId { get; set; }
        public string sender { get; set; }
        public string senderType { get; set; }
        public string type { get; set; }
        public BlibliSellerChatRoomsSessioncreatedTextRecieve text { get; set; }
        public BlibliSellerChatRoomsImageRecieve image { get; set; }
        /// <summary>
        /// Typed as object, so Newtonsoft stores whatever JSON token arrives (for an object, a
        /// JObject) rather than a typed value.
        /// </summary>
        public object reply { get; set; }
        public string base64 { get; set; }
        public BlibliSellerChatRoomsProductsRecieve products { get; set; }
        public BlibliSellerChatRoomsOrdersRecieve orders { get; set; }
        public string stickerPath { get; set; }
        public BlibliSellerChatRoomsSessionChatRecieve chat { get; set; }
    }

    public class BlibliSellerChatRoomsSessioncreatedTextRecieve
    {
        public string body { get; set; }
    }

    public class BlibliSellerChatRoomsSessionChatRecieve
    {
        public string type { get; set; }
        public BlibliSellerChatRoomsSessionChatTextRecieve text { get; set; }
    }

    public class BlibliSellerChatRoomsSessionChatTextRecieve
    {
        public string body { get; set; }
    }

    public class BlibliSellerChatRoomsImageRecieve
    {
        public string imagePath { get; set; }
    }

    /// <summary>
    /// Product slots, each "{parentId}||{skuId}".
    /// </summary>
    public class BlibliSellerChatRoomsProductsRecieve
    {
        /// <summary>
        /// The slots arrive as a JSON object keyed "0", "1" and "2", not as an array. JsonProperty
        /// binds each key to its property. A key "3" would match nothing and be dropped.
        /// </summary>
        [JsonProperty("0")]
        public string Nol { get; set; }
        [JsonProperty("1")]
        public string Satu { get; set; }
        [JsonProperty("2")]
        public string Dua { get; set; }
    }

    public class BlibliSellerChatRoomsOrdersRecieve
    {
        /// <summary>
        /// Only the order under key "0" is read. Any other keys in the same object are ignored.
        /// </summary>
        [JsonProperty("0")]
        public BlibliSellerChatRoomsOrderRecieve Nol { get; set; }
    }

    public class BlibliSellerChatRoomsOrderRecieve
    {
        public string orderId { get; set; }
    }

    public class BlibliSellerProductInfo
    {
        public BlibliSellerProductData Data { get; set; }
    }

    public class BlibliSellerProductData
    {
        public string Name { get; set; }
        public BlibliSellerProductImage[] Images { get; set; }
        public string Url { get; set; }
        public BlibliSellerProductPrice Price { get; set; }
        public int Stock { get; set; }
        public string UniqueSellingPoint { get; set; }
    }

    public class BlibliSellerProductImage
    {
        public string Full { get; set; }
    }

    public class BlibliSellerProductPrice
    {
        /// <summary>
        /// A decimal, whereas the invoice amounts below are strings. Arithmetic across the two
        /// needs the strings parsed first.
        /// </summary>
        public decimal Offered { get; set; }
    }

    public class BlibliSellerInvoiceInfo
    {
        public BlibliSellerInvoiceData Data { get; set; }
    }

    public class BlibliSellerInvoiceData
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public List<BlibliSellerInvoiceItem> Items { get; set; }
        public BlibliSellerInvoicePayment Payment { get; set; }
    }

    public class BlibliSellerInvoiceItem
    {
        public string Sku { get; set; }
        public BlibliSellerInvoiceProduct Product { get; set; }
    }

    public class BlibliSellerInvoiceProduct
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Invoice money fields are kept as text exactly as they arrive, with no number parsing.
        /// </summary>
        public string Price { get; set; }
        public string Image { get; set; }
        public string UrlName { get; set; }
    }

    public class BlibliSellerInvoicePayment
    {
        public string TotalAmount { get; set; }
        public string ShippingDiscount { get; set; }
        public string OriginalPlatformFee { get; set; }
        public string OriginalTotalShippingCostAmount { get; set; }
    }
}
