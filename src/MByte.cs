/*
 * Wraps one byte as eight pixel bits indexed 0 to 7. getNotValue returns the complement without
 * changing the wrapped byte.
 */
using System;

namespace KB2PicEditor {
	public class MByte {
		private Byte value;
		public MByte(Byte value) {
			this.value = value;
		}
		
		public Byte getValue() {
			return value;
		}
		
		public Byte getNotValue() {
			MByte res = new MByte(this.value);
			for(Int32 i = 0;i<8;i++) {
				res.setBit(i,!(this.getBit(i)));
			}
			return res.value;
		}
		
		/// <summary>
		/// Adds or subtracts the bit's power of two only when the bit actually changes, so no carry
		/// or borrow reaches other bits.
		/// </summary>
		public void setBit(Int32 bit, Boolean value) {
			if(getBit(bit)==value) {
				return;
			}
			if(value) {
				this.value += Convert.ToByte(1<<bit);
			}else {
				this.value -= Convert.ToByte(1<<bit);
			}
			return;
		}
		
		public Boolean getBit(Int32 bit) {
			return (value&(1<<bit))>0;
		}
	}
}
